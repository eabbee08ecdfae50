/*
 * Models for editing a class's daily record on one date. The record holds the descriptors that can
 * be answered and the students with their evaluations. Each descriptor lists its possible
 * evaluations, and each student's evaluations name the descriptor by Id and name.
 * AlunoAvaliacaoModel turns those evaluations into display strings for progress or for a single
 * descriptor.
 */
using InovarDal.QuestionariosCommonObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Models
{
    public class RegistoDiarioModel
    {
        public int Id { get; set; }

        public int IdProfessor { get; set; }

        public int IdTurma { get; set; }

        public int AnoLetivo { get; set; }

        public DateTime Data { get; set; }

        public List<AlunoAvaliacaoModel> Alunos { get; set; }

        public List<RegistoDiarioDescritorModel> Descritores { get; set; }

        public bool Publicado { get; set; }

        public int TotalAlunosSemConfiguracao { get; set; }

        public RegistoDiarioModel()
        {
            Alunos = new List<AlunoAvaliacaoModel>();
            Descritores = new List<RegistoDiarioDescritorModel>();
        }
    }

    public class RegistoDiarioDescritorModel
    {
        /// <summary>
        /// Unlike the other identifiers in these models, a descriptor Id is a string.
        /// </summary>
        public string Id { get; set; }

        public string Nome { get; set; }

        public QTipoDeResposta Tipo { get; set; }

        public List<RegistoDiarioAvaliacaoModel> AvaliacoesPossiveis { get; set; }

        public bool RespostaObrigatoria { get; set; }

        public int Ordem { get; set; }

        /// <summary>
        /// A resposta dos descritores é guardada nas configurações, por esse motivo temos que
        /// obter estes dois campos
        /// </summary>
        public string IdConfiguracao { get; set; }

        public string NomeConfiguracao { get; set; }

        public RegistoDiarioDescritorModel()
        {
            AvaliacoesPossiveis = new List<RegistoDiarioAvaliacaoModel>();
        }
    }

    public class RegistoDiarioAvaliacaoModel
    {
        public int Id { get; set; }

        public string IdDescritor { get; set; }

        public string Descritor { get; set; }

        public string Avaliacao { get; set; }

        /// <summary>
        /// Count of descriptors kept next to the evaluation; nothing here reads it.
        /// </summary>
        public int TotalDescritores { get; set; }
    }

    public class RegistoDiarioAlunoModel
    {
        public int IdMatricula { get; set; }

        public int IdAluno { get; set; }

        public string Nome { get; set; }

        public int Numero { get; set; }

    }

    public class AlunoAvaliacaoModel : RegistoDiarioAlunoModel
    {
        public string IdConfiguracao { get; set; }

        /// <summary>
        /// This Numero hides the inherited one, so a value set through a RegistoDiarioAlunoModel
        /// reference is not seen through an AlunoAvaliacaoModel reference, and the reverse.
        /// </summary>
        public int Numero { get; set; }

        public List<RegistoDiarioAvaliacaoModel> Avaliacoes { get; set; }

        public int TotalDescritores { get; set; }

        /// <summary>
        /// Situação da matricula, funciona como bloqueio na atualização da avaliação
        /// </summary>
        public string SituacaoMatricula { get; set; }

        public AlunoAvaliacaoModel()
        {
            Avaliacoes = new List<RegistoDiarioAvaliacaoModel>();
        }

        /// <summary>
        /// Se existir situação da matricula devolve-a, se não devolve o total de avaliações em relação ao total de descritores
        /// </summary>
        /// <returns></returns>
        public string GetAvaliacao()
        {
            // A non-blank situation replaces the progress text; otherwise 3 evaluations against 5
            // descriptors gives "3 / 5", and a null Avaliacoes counts as 0.
            if (!String.IsNullOrWhiteSpace(SituacaoMatricula)) return SituacaoMatricula;

            var count = Avaliacoes == null ? 0 : Avaliacoes.Count;

            return count + " / " + TotalDescritores;
        }

        public string GetAvaliacaoByNomeDescritor(string descritor)
        {
            if (String.IsNullOrWhiteSpace(descritor) || Avaliacoes == null) return "";

            // Matches the descriptor name exactly and takes the first hit if several share it; no
            // hit gives "".
            var model = Avaliacoes.FirstOrDefault(x => x.Descritor == descritor);
            if (model != null) return model.Avaliacao;

            return "";
        }
    }
}
