/*
 * Serves posters for daily logs. Listing, deleting, saving, file reading and per-teacher lists
 * pass straight through to RegistoDiarioRepository. GetCartaz builds the full poster: its fields,
 * its files and the class roster, with each student marked as chosen for this poster or tied to
 * another one. GetIdAlunosIdMatriculasCartaz gives the notification service the
 * student-to-enrolment map of a poster's recipients.
 */
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.RegistoDiario.Services;
using InovarDal;
using InovarDal.AlunosOrmModel;
using System.Collections.Generic;
using System.Linq;
using Cartaz = galnevex.Services.RegistoDiario.Models.Cartaz;
using galnevex.Services.Responses;
using galnevex.Services.RegistoDiario;
using InovarServices.DALDTOs;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioCartazService
    {
        public static List<CartazSimples> GetCartazes(int idRegistoDiario)
        {
            return RegistoDiarioRepository.GetCartazes(idRegistoDiario );
        }
        /// <summary>
        /// Returns an empty Cartaz, with Id left at its default, when the poster is missing or its
        /// log resolves to class id 0.
        /// </summary>
        public static Cartaz GetCartaz(int idCartaz)
        {
            var result = new Cartaz();

            var cartaz = RegistoDiarioRepository.GetCartazById(idCartaz);

            if (cartaz == null)
            {
                return result;
            }

            var idTurma = RegistoDiarioRepository.GetIdTurmaDoRegistoDiario(cartaz.IdRegistoDiario);

            if (idTurma == 0)
            {
                return result;
            }

            result.Id = cartaz.Id;
            result.Titulo = cartaz.Titulo;
            result.Descricao = cartaz.Descricao;
            result.LinkUrl = cartaz.LinkUrl;
            result.LinkTexto = cartaz.LinkTexto;
            result.Publicado = cartaz.Publicado;
            result.IdRegistoDiario = cartaz.IdRegistoDiario;

            result.Alunos = GetAlunosCartaz(idTurma, cartaz.Id, cartaz.IdRegistoDiario);

           var ficheiros = RegistoDiarioRepository.GetFicheirosCartaz(result.Id);

            if (ficheiros != null && ficheiros.Any())
            {
                // Each file row becomes an Anexo carrying its id, file id, name, type and order.
                // Ficheiros stays as constructed when the poster has no files.
                result.Ficheiros = ficheiros.Select(x => new Models.Anexo(x.Id, x.IdFicheiro, x.NomeFicheiro, false, (TipoFicheiro)x.Tipo, x.Ordem)).ToList();
            }

            return result;

        }
        public static Responses.Result DeleteCartaz(int idCartaz)
        {
            // Id 0 is rejected before the repository is called.
            if (idCartaz == 0)
            {
                return Responses.Result.FromError("Cartaz inválido");
            }

            return RegistoDiarioRepository.DeleteCartaz(idCartaz);
        }
        public static Responses.Result<byte[]> GetFicheiroById(int idFicheiro)
        {
            return RegistoDiarioRepository.GetFileById(idFicheiro);
        }
        public static Responses.Result<int> SaveCartaz(Cartaz cartaz , string user , string ip)
        {
            return RegistoDiarioRepository.SaveCartaz(cartaz ,  user , ip);
        }
        public static List<CartazAluno> GetAlunosCartaz(int idCartaz, int idRegistoDiario)
        {
            int idTurma = RegistoDiarioRepository.GetIdTurmaDoRegistoDiario(idRegistoDiario);

            if (idTurma == 0)
            {
                return new List<CartazAluno>();
            }

            return GetAlunosCartaz(idTurma, idCartaz, idRegistoDiario);
        }
        /// <summary>
        /// Marks each roster student from their poster row in this log. A student whose row points
        /// to poster 9 is Selected when viewing poster 9, and AssociadoOutroCartaz when viewing
        /// poster 10. Students without a row, and all students when idRegistoDiario is 0 or less,
        /// have both flags false.
        /// </summary>
        public static List<CartazAluno> GetAlunosCartaz(int idTurma , int idCartaz , int idRegistoDiario)
        {
            List<CartazAluno> result = new List<CartazAluno>();

            List<DTOAlunoDaTurmaEDisciplina> alunos = RegistoDiarioService.GetAlunosDaTurma(idTurma, false);

            if (alunos == null || !alunos.Any())
            {
                return result;
            }

            Dictionary<int, RegistoDiarioCartazAlunos> alunosRegistosDiarioSelecionados = new Dictionary<int, RegistoDiarioCartazAlunos>();

            if (idRegistoDiario > 0)
            {
                // Grouping by student keeps the first row per student, so duplicate rows don't
                // make ToDictionary throw.
                alunosRegistosDiarioSelecionados = RegistoDiarioRepository.GetAlunosCartazDoRegistoDiario(idRegistoDiario).GroupBy(x => x.IdAluno).ToDictionary(x => x.Key, x => x.First());
            }


            // Checked once: Numero is the process number when UsaProcesso is true, otherwise the
            // class order number.
            bool numeroPorProcesso = RegistoDiarioService.UsaProcesso();
            foreach (var aluno in alunos)
            {
                var alunoInterno = new CartazAluno()
                {
                    IdAluno = aluno.PK_Aluno,
                    IdMatricula = aluno.FK_Matricula,
                    Nome = aluno.NomeAluno,
                    Numero = numeroPorProcesso ? aluno.Processo : aluno.Ordem,
                };

                if (alunosRegistosDiarioSelecionados.ContainsKey(aluno.PK_Aluno))
                {
                    var alunoRegistoDiario = alunosRegistosDiarioSelecionados[aluno.PK_Aluno];
                    alunoInterno.Selected = (alunoRegistoDiario.IdCartaz == idCartaz);
                    alunoInterno.AssociadoOutroCartaz = !(alunoRegistoDiario.IdCartaz == idCartaz);
                }

                result.Add(alunoInterno);

            }

            return result;
        }
        internal static Dictionary<int, int> GetIdAlunosIdMatriculasCartaz(int idTurma , int idCartaz)
        {
            List<DTOAlunoDaTurmaEDisciplina> alunos = RegistoDiarioService.GetAlunosDaTurma(idTurma, false);

            if (alunos == null || !alunos.Any())
            {
                return new Dictionary<int, int>();
            }

            // When the poster has selected students, only those roster students are kept; when it
            // has none, the whole class is returned.
            var alunosJaSelecionados = AlunosDataConnection.Select<RegistoDiarioCartazAlunos>(x => x.IdCartaz == idCartaz);

            var alunosConsulta = alunos;
            if (alunosJaSelecionados.Any())
            {
                alunosConsulta = alunos.FindAll(x => alunosJaSelecionados.Any(z => z.IdAluno == x.PK_Aluno));
            }
           
            // Keyed by student id; a student listed twice in the roster would make ToDictionary
            // throw.
            return alunosConsulta.ToDictionary(k => k.PK_Aluno, v => v.FK_Matricula);
        }
        public static List<CartazProfessor> GetCartazesDoProfessor(int idProfessor)
        {
            return RegistoDiarioRepository.GetCartazesDoProfessor(idProfessor);
        }
    }
}
