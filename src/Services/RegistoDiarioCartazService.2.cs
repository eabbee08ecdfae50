/*
 * Service-level access to cartaz records of a registo diário, mostly delegating to
 * RegistoDiarioRepository. GetCartaz assembles a full Cartaz from the stored row, the turma of its
 * registo diário, the student selection and the attached files. The GetAlunosCartaz overloads mark
 * each student of the turma as selected for this cartaz or already tied to another cartaz of the
 * same registo diário. GetIdAlunosIdMatriculasCartaz supplies the aluno-to-matrícula map that the
 * notification service uses to reach encarregados de educação.
 */
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using InovarServices;
using InovarServices.GLOBAL_.Alunos;
using ServiceStack.OrmLite;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioCartazService
    {
        public static List<CartazSimples> GetCartazes(int idRegistoDiario)
        {
            return RegistoDiarioRepository.GetCartazes(idRegistoDiario);
        }

        public static Cartaz GetCartaz(int idCartaz)
        {
            // An empty Cartaz, not null, is returned when the row is missing or its turma resolves
            // to 0, so callers must check Id.
            var cartaz = new Cartaz();

            var _cartaz = RegistoDiarioRepository.GetCartazById(idCartaz);
            if (_cartaz == null)
                return cartaz;

            var idTurma = RegistoDiarioRepository.GetIdTurmaDoRegistoDiario(_cartaz.IdRegistoDiario);
            // A turma id of 0 is treated as "no turma", since the student list below needs a real
            // turma.
            if (idTurma == 0)
                return cartaz;

            cartaz.Id = _cartaz.Id;
            cartaz.Titulo = _cartaz.Titulo;
            cartaz.Descricao = _cartaz.Descricao;
            cartaz.LinkUrl = _cartaz.LinkUrl;
            cartaz.LinkTexto = _cartaz.LinkTexto;
            cartaz.Publicado = _cartaz.Publicado;
            cartaz.IdRegistoDiario = _cartaz.IdRegistoDiario;

            // The turma id already resolved here is reused by calling the three-argument overload
            // directly.
            cartaz.Alunos = GetAlunosCartaz(idTurma, _cartaz.Id, _cartaz.IdRegistoDiario);

            var ficheiros = RegistoDiarioRepository.GetFicheirosCartaz(cartaz.Id);
            // Ficheiros is only assigned when files exist; otherwise it keeps whatever default
            // Cartaz gives it.
            if (ficheiros != null && ficheiros.Any())
                cartaz.Ficheiros = ficheiros.Select(x => new Anexo(x.Id, x.IdFicheiro, x.NomeFicheiro, false, (TipoFicheiro)x.Tipo, x.Ordem)).ToList();

            return cartaz;
        }

        public static Responses.Result DeleteCartaz(int idCartaz)
        {
            // Only a zero id is rejected here; any other value, negative included, goes to the
            // repository.
            if (idCartaz == 0)
                return Responses.Result.FromError("Cartaz inválido");

            return RegistoDiarioRepository.DeleteCartaz(idCartaz);
        }

        public static Responses.Result<byte[]> GetFicheiroById(int idFicheiro)
        {
            return RegistoDiarioRepository.GetFileById(idFicheiro);
        }

        public static Responses.Result<int> SaveCartaz(Cartaz cartaz, string user, string ip)
        {
            return RegistoDiarioRepository.SaveCartaz(cartaz, user, ip);
        }

        public static List<CartazAluno> GetAlunosCartaz(int idCartaz, int idRegistoDiario)
        {
            var idTurma = RegistoDiarioRepository.GetIdTurmaDoRegistoDiario(idRegistoDiario);
            // Without a turma there are no students to list, so an empty list is returned instead
            // of null.
            if (idTurma == 0)
                return new List<CartazAluno>();

            return GetAlunosCartaz(idTurma, idCartaz, idRegistoDiario);
        }

        public static List<CartazAluno> GetAlunosCartaz(int idTurma, int idCartaz, int idRegistoDiario)
        {
            var lista = new List<CartazAluno>();

            var alunosTurma = RegistoDiarioService.GetAlunosDaTurma(idTurma, false);
            if (alunosTurma == null || !alunosTurma.Any())
                return lista;

            var idAlunoCartaz = new Dictionary<int, InovarDal.AlunosOrmModel.RegistoDiarioCartazAlunos>();
            // With idRegistoDiario at 0 or below the map stays empty, so every student comes back
            // neither selected nor tied to another cartaz.
            if (idRegistoDiario > 0)
            {
                // GroupBy then First keeps one link per student, so ToDictionary cannot throw on
                // students linked more than once; only that first link decides the flags below.
                idAlunoCartaz = RegistoDiarioRepository
                    .GetAlunosCartazDoRegistoDiario(idRegistoDiario)
                    .GroupBy(x => x.IdAluno)
                    .ToDictionary(x => x.Key, z => z.First());
            }

            // Read once before the loop so every student is numbered the same way, by processo or
            // by ordem.
            var usaProcesso = RegistoDiarioService.UsaProcesso();

            foreach (var x in alunosTurma)
            {
                var aluno = new CartazAluno
                {
                    IdAluno = x.PK_Aluno,
                    IdMatricula = x.FK_Matricula,
                    Nome = x.NomeAluno,
                    Numero = usaProcesso ? x.Processo : x.Ordem
                };

                // Example: student 7 linked to cartaz 3 while cartaz 5 is requested gives Selected
                // false and AssociadoOutroCartaz true; an unlinked student keeps both flags at
                // their defaults.
                if (idAlunoCartaz.ContainsKey(x.PK_Aluno))
                {
                    var xx = idAlunoCartaz[x.PK_Aluno];
                    aluno.Selected = xx.IdCartaz == idCartaz;
                    aluno.AssociadoOutroCartaz = xx.IdCartaz != idCartaz;
                }

                lista.Add(aluno);
            }

            return lista;
        }

        internal static Dictionary<int, int> GetIdAlunosIdMatriculasCartaz(int idTurma, int idCartaz)
        {
            var alunosTurma = RegistoDiarioService.GetAlunosDaTurma(idTurma, false);
            if (alunosTurma == null || !alunosTurma.Any())
                return new Dictionary<int, int>();

            var alunos = InovarDal.AlunosDataConnection.Select<InovarDal.AlunosOrmModel.RegistoDiarioCartazAlunos>(x => x.IdCartaz == idCartaz);
            var lista = alunosTurma;
            // When no student is linked to the cartaz, the whole turma is kept rather than an
            // empty map, so a notification then reaches every student's matrícula.
            if (alunos.Any())
                lista = alunosTurma.FindAll(x => alunos.Any(z => z.IdAluno == x.PK_Aluno));

            // ToDictionary needs each PK_Aluno to appear only once in the turma list.
            return lista.ToDictionary(k => k.PK_Aluno, v => v.FK_Matricula);
        }

        public static List<CartazProfessor> GetCartazesDoProfessor(int idProfessor)
        {
            return RegistoDiarioRepository.GetCartazesDoProfessor(idProfessor);
        }
    }
}
