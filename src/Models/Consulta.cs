/*
 * Read-only models for showing one student's daily record: its descriptors with their evaluations,
 * the reaction and comment, the linked poster with files, and chart series.
 * RegistoDiarioReacaoConsulta carries a reaction and comment keyed by record and enrolment.
 * RegistoDiarioEmojisConsulta defines the fixed set of reactions that IdReacao values are resolved
 * against, and RegistoDiarioPublicado summarises a published record for listing.
 */
using InovarDal.QuestionariosCommonObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Models
{
    public class RegistoDiarioConsulta
    {
        public int Id { get; set; }

        public DateTime Data { get; set; }

        public List<RegistoDiarioDescritorConsulta> Descritores { get; set; }

        /// <summary>
        /// Null means no reaction; a value is turned into text by
        /// RegistoDiarioEmojisConsulta.GetDescricaoById.
        /// </summary>
        public int? IdReacao { get; set; }

        public string Comentario { get; set; }

        public int IdMatricula { get; set; }

        public RegistoDiarioCartazConsulta Cartaz { get; set; }

        public GraficoDadosConsulta Grafico { get; set; }

        /// <summary>
        /// Cartaz is not created here and stays null when no poster is set, while Descritores and
        /// Grafico start empty.
        /// </summary>
        public RegistoDiarioConsulta()
        {
            Descritores = new List<RegistoDiarioDescritorConsulta>();
            Grafico = new GraficoDadosConsulta();
        }
    }

    public class RegistoDiarioDescritorConsulta
    {
        public string Nome { get; set; }

        public string Avaliacao { get; set; }

        public bool IsTexto { get; set; }
    }

    public class RegistoDiarioCartazConsulta
    {
        public int Id { get; set; }

        public string Titulo { get; set; }

        public string Descricao { get; set; }

        public string Url { get; set; }

        public string NomeUrl { get; set; }

        public List<Anexo> Ficheiros { get; set; }

        public RegistoDiarioCartazConsulta()
        {
            Ficheiros = new List<Anexo>();
        }
    }

    public class RegistoDiarioReacaoConsulta
    {
        public int Processo { get; set; }

        public string TipoEnsino { get; set; }

        public int IdRegistoDiario { get; set; }

        public int IdMatricula { get; set; }

        public int? IdReacao { get; set; }

        public string Comentario { get; set; }
    }


    /// <summary>
    /// The constructor is private, so these three static fields are the only instances this class
    /// creates.
    /// </summary>
    public class RegistoDiarioEmojisConsulta : InovarServices.API.SIGEWeb.Models.NamedItem
    {
        public static RegistoDiarioEmojisConsulta GosteiMuito = new RegistoDiarioEmojisConsulta(1, "gostei-muito", "Gostei muito");
        public static RegistoDiarioEmojisConsulta Gostei = new RegistoDiarioEmojisConsulta(2, "gostei", "Gostei");
        public static RegistoDiarioEmojisConsulta NaoGostei = new RegistoDiarioEmojisConsulta(3, "nao-gostei", "Não gostei");

        public string Descricao { get; set; }

        private RegistoDiarioEmojisConsulta(int id, string name, string descricao)
        {
            this.ID = id;
            this.Name = name;
            this.Descricao = descricao;
        }

        /// <summary>
        /// Builds a new list on each call holding the same shared instances, always in the order
        /// GosteiMuito, Gostei, NaoGostei.
        /// </summary>
        public static List<RegistoDiarioEmojisConsulta> GetAll()
        {
            return new List<RegistoDiarioEmojisConsulta>()
            {
                GosteiMuito,
                Gostei,
                NaoGostei
            };
        }

        /// <summary>
        /// Null or an unknown id gives an empty string: 2 gives "Gostei", while 4 finds no match
        /// and gives "".
        /// </summary>
        public static string GetDescricaoById(int? id)
        {
            if (!id.HasValue) return "";

            var emoji = GetAll().FirstOrDefault(x => x.ID == id);
            if (emoji == null) return "";

            return emoji.Descricao;
        }
    }

    public class GraficoDadosConsulta
    {
        /// <summary>
        /// Titulo do último registo diário que o gráfico representa
        /// </summary>
        public string Titulo { get; set; }

        public List<GraficoItemConsulta> Series { get; set; }

        public GraficoDadosConsulta()
        {
            Series = new List<GraficoItemConsulta>();
        }
    }

    /// <summary>
    /// One chart point: Serie names the series it belongs to, Nome labels the point and Valor is
    /// its value.
    /// </summary>
    public class GraficoItemConsulta
    {
        public string Serie { get; set; }

        public string Nome { get; set; }

        public double Valor { get; set; }
    }

    public class RegistoDiarioPublicado
    {
        public int Id { get; set; }

        public DateTime Data { get; set; }

        public int? IdReacao { get; set; }

        public bool CartazPublicado { get; set; }

        public int TotalAspetosAvaliados { get; set; }
    }
}
