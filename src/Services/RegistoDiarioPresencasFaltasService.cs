/*
 * Builds the per-student evaluation grid for a class's daily log and saves a student's evaluation.
 * The grid starts from the class roster. Each student's attendance status and evaluation fields
 * come from AvaliacoesRegistoDiarioConsulta, and their reaction and comment from the log's rows in
 * the repository. SaveAvaliacaoAluno saves through RegistoDiarioService and, only after a
 * successful save, notifies the teacher through RegistoDiarioNotificacoesService.
 */
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal;
using InovarMais.Core.Extensions;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;

namespace galnevex.Services.RegistoDiario.Services
{
    public class RegistoDiarioPresencasFaltasService
    {
        /// <summary>
        /// Returns the name of the attendance occurrence for that enrolment and date, or "" when
        /// there is none.
        /// </summary>
        public static string GetEstadoAluno( int idMatricula , DateTime data, int pk_Registo )
        {
            DTOOcorrencia ocorrencia = ExpAssiduidade.GetOcorrenciaAluno(idMatricula, data);

            if (ocorrencia == null)
            {
                return "";
            }

            return ocorrencia.NomeOcorrencia;
        }

        /// <summary>
        /// Returns one row per roster student, sorted by class number, or an empty list when the
        /// roster is null or empty. Students without evaluation or reaction data keep default
        /// values.
        /// </summary>
        public static List<AvaliacaoRegistoDiario> GetAvaliacoesDosAlunosDoDia(int idRegistoDiario , int idTurma, int idProfessor,  DateTime data, int anoletivo)
        {
            List<AvaliacaoRegistoDiario> result = new List<AvaliacaoRegistoDiario>();

            var alunosDaTurma = RegistoDiarioService.GetAlunosDaTurma(idTurma, false);

            if (alunosDaTurma == null || !alunosDaTurma.Any())
            {
                return result;
            }

            var avaliacaoAlunosDoRegisto = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario);

            // The occurrence key meaning "present" is fetched once, before the loop, and compared
            // for every student.
            int PK_ocorrencia_alunoPresenta = new OcorrenciaService().DaPKOcorrenciaAssiduidadeAlunoPresenta();

            foreach (var aluno in alunosDaTurma)
            {
                AvaliacaoRegistoDiario avaliacao = new AvaliacaoRegistoDiario();
                avaliacao.IdAluno = aluno.PK_Aluno;
                avaliacao.NomeAluno = aluno.NomeAluno;
                avaliacao.NumeroProcesso = aluno.Processo;
                avaliacao.Numero = aluno.Ordem;
                avaliacao.IdMatricula = aluno.FK_Matricula;

                // One evaluation query per student, filtered by teacher, class and date.
                var avaliacaoAluno = new AvaliacoesRegistoDiarioConsulta().GetAvalicoesRegisto(aluno.PK_Aluno, idProfessor, idTurma, data);

                if (avaliacaoAluno != null)
                {
                    avaliacao.EstadoAluno = avaliacaoAluno.NomeOcorrencia;
                    // Any status text other than "Ausente" counts as present, including a null
                    // status text.
                    if (avaliacao.EstadoAluno != "Ausente")
                    {
                        avaliacao.Presenca = true;
                    }
                    else avaliacao.Presenca = false;

                    // Evaluation fields are copied only for the "present" occurrence; for any
                    // other occurrence they stay at their defaults.
                    if (avaliacaoAluno.PK_Ocorrencia == PK_ocorrencia_alunoPresenta)
                    {
                        avaliacao.AtividadeParticipativa = avaliacaoAluno.AtividadeParticipativa;
                        avaliacao.Classificacao = avaliacaoAluno.Classificacao;
                        avaliacao.Comportamento = avaliacaoAluno.Comportamento;
                        avaliacao.Pontualidade = avaliacaoAluno.Pontualidade;
                        avaliacao.TrabalhoCasa = avaliacaoAluno.TrabalhoCasa;
                        avaliacao.TrabalhoGrupo = avaliacaoAluno.TrabalhoGrupo;
                    }
                }

                if (avaliacaoAlunosDoRegisto != null)
                {
                    // The reaction row is matched by student id; when a student has several rows,
                    // the first is used.
                    var avaliacaoAlunoDoRegisto = avaliacaoAlunosDoRegisto.FirstOrDefault(x => x.IdAluno == aluno.PK_Aluno);
                    if (avaliacaoAlunoDoRegisto != null)
                    {
                        avaliacao.Reacao = avaliacaoAlunoDoRegisto.IdTipoEmoji;
                        // A translator is created and disposed for each student who has a reaction
                        // row.
                        using (var translator = RegistoDiarioTradutorEmojis.Create())
                        {
                            avaliacao.ReacaoEmojiCode = translator.TranslateToEmojiById(avaliacaoAlunoDoRegisto.IdTipoEmoji);
                        }
                        
                        avaliacao.ReacaoData = avaliacaoAlunoDoRegisto.DataHora;
                        avaliacao.Txt = avaliacaoAlunoDoRegisto.Texto;
                    }
                }

                result.Add(avaliacao);
            }


            // Sorted by Ordem (Numero) whatever the roster's order; OrderBy is stable, so ties
            // keep roster order.
            result = result.OrderBy(x => x.Numero).ToList();

            return result;


        }

        /// <summary>
        /// Saves the evaluation without notifying anyone.
        /// </summary>
        public static Result SaveAvaliacao(AvaliacaoRegistoDiario avaliacaoRegistoDiario, int idRegistoDiario, int idProfessor)
        {
            return new RegistoDiarioService().SaveAvaliacaoRegistoDiario(avaliacaoRegistoDiario, idRegistoDiario, idProfessor);
        }

        public static Result SaveAvaliacaoAluno(AvaliacaoRegistoDiario avaliacaoRegistoDiario, int idRegistoDiario , string user , string ip, string url, int idProfessor)
        {
            var result = new RegistoDiarioService().SaveAvaliacaoRegistoDiario(avaliacaoRegistoDiario, idRegistoDiario, idProfessor);

            // The teacher is notified only when the save result is non-null and not an error. The
            // caller gets the save result, whatever the notification returns.
            if (result != null && !result.IsError)
            {
                RegistoDiarioNotificacoesService.TryNotificarDTRegistoDiarioReacao(Repositories.RegistoDiarioRepository.GetRegistoDiarioById(idRegistoDiario), avaliacaoRegistoDiario.IdMatricula,  avaliacaoRegistoDiario.Reacao, avaliacaoRegistoDiario.Txt);
            }

            return result;
        }






    }
}
