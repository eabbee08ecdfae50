/*
 * Data models for a poster tied to a daily record. CartazSimples carries the title, published flag
 * and student rows; Cartaz extends it with description, link, owning record and attached files;
 * CartazProfessor is a dated summary; Anexo describes one attached file; CartazAluno marks whether
 * a student is selected for the poster.
 */
using System.Collections.Generic;

namespace galnevex.Services.RegistoDiario.Models
{
    public class CartazSimples
    {
        public int Id { get; set; }

        public string Titulo { get; set; }

        public bool Publicado { get; set; }

        public List<CartazAluno> Alunos { get; set; }

        public CartazSimples()
        {
            Alunos = new List<CartazAluno>();
        }
    }

    public class CartazProfessor
    {
        public int Id { get; set; }

        public string Titulo { get; set; }

        public System.DateTime Data { get; set; }
    }

    public class Cartaz : CartazSimples
    {
        public string Descricao { get; set; }

        public string LinkUrl { get; set; }

        public string LinkTexto { get; set; }

        public int IdRegistoDiario { get; set; }

        public List<Anexo> Ficheiros { get; set; }

        /// <summary>
        /// The new property forwards to base.Alunos, so reading it through a Cartaz or a
        /// CartazSimples reference returns the same list.
        /// </summary>
        public new List<CartazAluno> Alunos { get => base.Alunos; set => base.Alunos = value; }

        public Cartaz()
        {
            Ficheiros = new List<Anexo>();
            Alunos = new List<CartazAluno>();
        }
    }

    public class Anexo
    {
        public Anexo()
        {
        }

        /// <summary>
        /// Ficheiro and FileUniqueId are not set here and stay null until assigned.
        /// </summary>
        public Anexo(int id, int idFicheiro, string nome, bool deleted, TipoFicheiro tipo, int ordem)
        {
            Id = id;
            IdFicheiro = idFicheiro;
            Nome = nome;
            Deleted = deleted;
            Tipo = tipo;
            Ordem = ordem;
        }

        public int Id { get; set; }

        public int IdFicheiro { get; set; }

        public string Nome { get; set; }

        public bool Deleted { get; set; }

        public TipoFicheiro Tipo { get; set; }

        public byte[] Ficheiro { get; set; }

        public int Ordem { get; set; }

        public string FileUniqueId { get; set; }
    }

    /// <summary>
    /// Inherits enrolment, student id, name and number from RegistoDiarioAlunoModel, adding only
    /// the two selection flags.
    /// </summary>
    public class CartazAluno : RegistoDiarioAlunoModel
    {
        /// <summary>
        /// Campo utilizado para saber se o cartaz pertence a esse aluno
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Responsável por ativar o alerta em caso de selecionar um aluno que já está associado a outro cartaz
        /// </summary>
        public bool AssociadoOutroCartaz { get; set; }
    }
}
