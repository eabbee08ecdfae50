/*
 * Data access for a daily class record (registo diário): its configuration, per-student
 * evaluations, notice boards (cartazes) with linked students and files, and parents' reactions.
 * Each method opens its own connection from DBFactory, so calls never share a connection or
 * transaction, even when one method calls another. Saves that touch several tables run in one
 * transaction, and any notification is sent only after a successful commit. Every save passes the
 * string built by GetUser from the caller's user and ip. Files attached to a cartaz are kept
 * through FileManagerService, and the database holds only their ids.
 */
using InovarDal;
using InovarDal.AlunosDataConnection;
using InovarDal.AlunosOrmModel;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ServiceStack.OrmLite;
using InovarServices.EnsinoBasico;
using InovarServices;
using galnevex.Services.RegistoDiario.Services;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Helpers;

namespace galnevex.Services.RegistoDiario.Repositories
{
    using RegistoDiario = InovarDal.AlunosOrmModel.RegistoDiario;

    public partial class RegistoDiarioRepository
    {

        #region Configuração

        /// <summary>
        /// Saves the whole list in one call on a single connection, passing the GetUser string
        /// built once for all items.
        /// </summary>
        public static void SaveRegistoDiarioConfiguracao(List<RegistoDiarioConfiguracao> toSave, String user, String ip) {

            using (IDbConnection db = DBFactory.OpenDbConnection()) {
                db.SaveAll(toSave, GetUser(user, ip));
            }

        }

        /// <summary>
        /// Returns true when at least one row matched the configuration id and was deleted, and
        /// false when none matched.
        /// </summary>
        public static bool DeleteConfigByIdConfiguracao(String idConfiguracao)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.Delete<RegistoDiarioConfiguracao>(x => x.IdConfiguracao == idConfiguracao) > 0;
            }
        }

        #endregion

        #region Registo Diário

        /// <summary>
        /// Deletes a daily record and its dependent rows in one transaction, or returns an error
        /// result with everything rolled back.
        /// </summary>
        public static Result DeleteRegistoDiario(int idRegistoDiario)
        {
            // The cartaz-student links are found through a join on RegistoDiarioCartaz, so they
            // must be read before the cartaz rows are deleted below. Once those rows are gone, the
            // join would find nothing. This read uses its own connection, outside the transaction.
            var cartazAlunos = GetAlunosCartazDoRegistoDiario(idRegistoDiario);
            using (IDbConnection db = DBFactory.OpenDbConnection())
            using (IDbTransaction dbTransaction = db.BeginTransaction())
            {
                try
                {
                    // The main row goes first. If no row had this id, nothing else is touched and
                    // the transaction is rolled back.
                    var sucess = db.Delete<RegistoDiario>(x => x.Id == idRegistoDiario) > 0;
                    if (!sucess)
                    {
                        dbTransaction.Rollback();
                        return Result<int>.FromError("Não foi possível eliminar o registo diário.");
                    }

                    db.Delete<RegistoDiarioCartaz>(x => x.IdRegistoDiario == idRegistoDiario);
                    // Deletes exactly the link rows read at the start, matched to this record
                    // through its cartazes.
                    db.DeleteAll(cartazAlunos);

                    db.Delete<RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario);

                    dbTransaction.Commit();
                    return Result.FromOk();
                }
                catch (Exception ex)
                {
                    dbTransaction.Rollback();
                    return Result<int>.FromError(ex.Message);
                }
            }
        }

        /// <summary>
        /// True when any saved evaluation uses this descriptor under this configuration, for any
        /// record or student.
        /// </summary>
        public static bool DescritorTemRespostas(string idConfiguracao, string idDescritor)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.Count<RegistoDiarioAvaliacao>(x => x.IdConfiguracao == idConfiguracao && x.IdDescritor == idDescritor) > 0;
            }
        }

        public static List<RegistoDiarioConfiguracao> GetConfiguracaoByAnoLetivo(int anoLetivo) {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.SelectParam<RegistoDiarioConfiguracao>(x => x.AnoLetivo == anoLetivo);
            }
        }

        /// <summary>
        /// Never returns null. Id 0, or an id with no row, yields a freshly constructed
        /// RegistoDiario, which callers fill in and save as a new record.
        /// </summary>
        public static RegistoDiario GetRegistoDiarioByIdOrNew(int id)
        {
            var res = GetRegistoDiarioById(id);
            return res ?? new RegistoDiario();
        }

        public static RegistoDiario GetRegistoDiarioById(int id)
        {
            // Id 0 means a record not yet saved, so it returns null without opening a connection.
            if (id == 0) return null;
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.GetByIdParam<RegistoDiario>(id);
            }
        }

        public static int GetIdTurmaDoRegistoDiario(int idRegistoDiario)
        {
            // Id 0 returns 0 directly. An unknown id returns the IdTurma of a freshly constructed
            // record.
            if (idRegistoDiario == 0) return 0;
            var registoDiario = GetRegistoDiarioByIdOrNew(idRegistoDiario);
            return registoDiario.IdTurma;
        }

        #region Avaliações

        /// <summary>
        /// With a null idMatricula this returns the evaluations of every student in the record;
        /// otherwise only that enrolment's.
        /// </summary>
        public static List<RegistoDiarioAvaliacao> GetAvaliacoesAlunos(int idRegistoDiario, int? idMatricula)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                if (idMatricula != null)
                {
                    return db.SelectParam<RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario && x.IdMatricula == idMatricula.Value);
                }
                else
                {
                    return db.SelectParam<RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario);
                }
            }
        }

        /// <summary>
        /// Saves the record header and all of its students' evaluations in one transaction. It
        /// returns the record id, or an error, and makes no writes when another record of the same
        /// class already uses that day.
        /// </summary>
        public static Result<int> SaveRegistoDiarioAvaliacoes(RegistoDiarioModel registoDiario, String user, String ip) {

            var userUpd = GetUser(user, ip);

            // The check leaves out this record's own id, so re-saving an existing record on its
            // own day passes. A new record, with id 0, is checked against all records of the
            // class.
            if (ExisteRegistoDiarioMesmoDia(registoDiario.Id, registoDiario.IdTurma, registoDiario.Data)) {
                return Result<int>.FromError("Já existe uma registo diário configurado para a data selecionada.");
            }

            var message = "Registo diário gravado com sucesso.";
            var toSave = GetRegistoDiarioByIdOrNew(registoDiario.Id);
            // Read from the stored state before it is overwritten, so this is true only on an
            // unpublished-to-published change. For example, stored false and incoming true
            // notifies; stored true and incoming true does not. A new record starts from a freshly
            // constructed entity.
            var wasPublicado = !toSave.Publicado && registoDiario.Publicado;
            toSave.Id = registoDiario.Id;
            // The time is dropped, so 14:30 is stored as 00:00. ExisteRegistoDiarioMesmoDia
            // compares dates for exact equality and relies on this.
            toSave.Data = registoDiario.Data.Date;
            toSave.AnoLetivo = registoDiario.AnoLetivo;
            toSave.IdProfessor = registoDiario.IdProfessor;
            toSave.IdTurma = registoDiario.IdTurma;
            toSave.Publicado = registoDiario.Publicado;

            using (IDbConnection db = DBFactory.OpenDbConnection()) {
                using (IDbTransaction dbTransaction = db.BeginTransaction())
                {
                    try
                    {
                        db.Save(toSave, userUpd);

                        // Each evaluation is matched by its own Id. Ids are not compared against
                        // what is already stored, so stored evaluations absent from the model are
                        // left untouched.
                        foreach (var aluno in registoDiario.Alunos)
                        {
                            foreach (var av in aluno.Avaliacoes)
                            {
                                // Clearing the text of an existing evaluation deletes its row. An
                                // entry with Id 0 goes to the else branch even when blank, so it
                                // is saved.
                                if (av.Id > 0 && string.IsNullOrWhiteSpace(av.Avaliacao))
                                {
                                    db.DeleteById<RegistoDiarioAvaliacao>(av.Id);
                                }
                                else { 
                                    var avaliacao = new RegistoDiarioAvaliacao();
                                    avaliacao.Id = av.Id;
                                    avaliacao.IdDescritor = av.IdDescritor;
                                    avaliacao.Avaliacao = av.Avaliacao;
                                    avaliacao.Descritor = av.Descritor;
                                    avaliacao.IdAluno = aluno.IdAluno;
                                    avaliacao.IdConfiguracao = aluno.IdConfiguracao;
                                    avaliacao.IdMatricula = aluno.IdMatricula;
                                    // Uses toSave.Id as it stands after the header save above,
                                    // which links each evaluation to this record.
                                    avaliacao.IdRegistoDiario = toSave.Id;

                                    db.Save(avaliacao, GetUser(user, ip));
                                }
                            }
                        }

                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        dbTransaction.Rollback();
                        return Result<int>.FromError(ex.Message);
                    }
                }
            }

            // Runs only after a successful commit, so a failed save never notifies. The model's Id
            // is set first, so the notifier sees the saved record's id even when the model arrived
            // with id 0.
            if (wasPublicado)
            {
                registoDiario.Id = toSave.Id;
                RegistoDiarioNotificacoesService.TryNotificarEERegistoDiarioPublicado(registoDiario, user, ip);
            }

            return Result<int>.FromOk(message, toSave.Id);
        }
    
        #endregion

        #region Cartaz

        /// <summary>
        /// Returns the cartaz with this id, as given by GetById.
        /// </summary>
        public static RegistoDiarioCartaz GetCartazById(int idCartaz)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.GetById<RegistoDiarioCartaz>(idCartaz);
            }
        }

        /// <summary>
        /// Returns the file link rows of one cartaz. These carry the FileManagerService ids used
        /// when deleting files.
        /// </summary>
        public static List<RegistoDiarioCartazFicheiros> GetFicheirosCartaz(int idCartaz) {

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.SelectParam<RegistoDiarioCartazFicheiros>(x => x.IdCartaz == idCartaz);
            }
        }

        /// <summary>
        /// Joins each cartaz-student link to its cartaz and keeps the links whose cartaz belongs to
        /// the given record. Only the link columns are selected.
        /// </summary>
        public static List<RegistoDiarioCartazAlunos> GetAlunosCartazDoRegistoDiario(int idRegistoDiario)
        {
            List<RegistoDiarioCartazAlunos> sql;
            using (IDbConnection db = DBFactory.OpenDbConnection()) {

                var exp = new JoinSqlBuilder<RegistoDiarioCartazAlunos, RegistoDiarioCartazAlunos>()
                                .SelectAll<RegistoDiarioCartazAlunos>()
                                .Join<RegistoDiarioCartazAlunos, RegistoDiarioCartaz>(x => x.IdCartaz, z => z.Id)
                                .Where<RegistoDiarioCartaz>(x => x.IdRegistoDiario == idRegistoDiario);
                sql = db.SqlList<RegistoDiarioCartazAlunos>(exp.ToSql());
            }

            return sql;
        }

        /// <summary>
        /// Saves a cartaz, replaces its student list, and adds or removes files, all in one
        /// transaction. It returns the cartaz id, or an error with the exception text.
        /// </summary>
        public static Result<int> SaveCartaz(Cartaz c, String user, String ip) {
            
            var userUpd = GetUser(user, ip);
            // An id that is nonzero but not found still gets a new entity, and its Id is then set
            // to c.Id below.
            var cartaz = (c.Id != 0) ? GetCartazById(c.Id) ?? new RegistoDiarioCartaz() : new RegistoDiarioCartaz();
            // Same rule as for records: true only when a stored unpublished cartaz, or a new one,
            // is saved as published.
            var wasPublicado = !cartaz.Publicado && c.Publicado;
            cartaz.Id = c.Id;
            cartaz.Titulo = c.Titulo;
            cartaz.Descricao = c.Descricao;
            cartaz.LinkUrl = c.LinkUrl;
            cartaz.LinkTexto = c.LinkTexto;
            cartaz.Publicado = c.Publicado;
            cartaz.IdRegistoDiario = c.IdRegistoDiario;

            using (IDbConnection db = DBFactory.OpenDbConnection()) {
                using (IDbTransaction dbTransaction = db.BeginTransaction())
                {
                    try
                    {
                        db.Save(cartaz, userUpd);

                        // All student links of the cartaz are removed first, so the selected
                        // students below become the complete list. With Alunos null or none
                        // selected, the cartaz ends with no students.
                        db.Delete<RegistoDiarioCartazAlunos>(exp => exp.Where(z => z.IdCartaz == cartaz.Id));

                        if (c.Alunos != null) { 
                            if (c.Alunos.Any(x => x.Selected)) {
                                var alunos = c.Alunos.Where(x => x.Selected)
                                    .Select(x => new RegistoDiarioCartazAlunos() { IdAluno = x.IdAluno, IdCartaz = cartaz.Id });
                                db.SaveAll(alunos, userUpd);
                            }
                        }

                        if (c.Ficheiros != null && c.Ficheiros.Any()) {

                            // A file with IdFicheiro 0 has no stored content yet. Its bytes are
                            // stored through FileManagerService, and a link row is then saved with
                            // the id that call returns.
                            var ficheirosAdicionar = c.Ficheiros.Where(x => x.IdFicheiro == 0);
                            if (ficheirosAdicionar != null && ficheirosAdicionar.Any())
                            {
                                foreach (var ficheiro in ficheirosAdicionar)
                                {
                                    var idFile = FileManagerService.SaveFile(ficheiro.Nome, ficheiro.Ficheiro);
                                    db.Save(new RegistoDiarioCartazFicheiros()
                                    {
                                        Id = ficheiro.Id,
                                        IdCartaz = cartaz.Id,
                                        IdFicheiro = idFile,
                                        NomeFicheiro = ficheiro.Nome,
                                        Tipo = (int)ficheiro.Tipo,
                                        Ordem = ficheiro.Ordem
                                    }, userUpd);
                                }
                            }
                            // Files flagged Deleted lose their link row, by the link Id, and their
                            // stored content, by IdFicheiro.
                            var ficheirosRemover = c.Ficheiros.Where(x => x.Deleted);
                            if (ficheirosRemover != null && ficheirosRemover.Any()) {
                                db.DeleteByIds<RegistoDiarioCartazFicheiros>(ficheirosRemover.Select(x => x.Id).ToList());
                                FileManagerService.DeleteFiles(ficheirosRemover.Select(x => x.IdFicheiro).ToList());
                            }

                        }

                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        dbTransaction.Rollback();
                        return Result<int>.FromError(ex.ToString());
                    }
                }
            }

            // The notification runs after the commit and only on the publish change computed
            // above.
            if (wasPublicado)
            {
                RegistoDiarioNotificacoesService.TryNotificarEECartazPublicado(cartaz, user, ip);
            }

            return Result<int>.FromOk(cartaz.Id);
        }

        /// <summary>
        /// Wraps FileManagerService.TryGetFile. A null result becomes an error with a "not found"
        /// message.
        /// </summary>
        public static Result<byte[]> GetFileById(int idFicheiro)
        {
            var file = FileManagerService.TryGetFile(idFicheiro);
            if (file != null)
            {
                return Result<byte[]>.FromOk(file);
            }
            else
            {
                return Result<byte[]>.FromError("Ficheiro não encontrado");
            }
        }

        #endregion

        /// <summary>
        /// Checks whether the class has any other record on the same day. A match needs exact
        /// equality with the date at midnight, which holds for records saved through
        /// SaveRegistoDiarioAvaliacoes.
        /// </summary>
        public static bool ExisteRegistoDiarioMesmoDia(int idRegistoDiario, int idTurma, DateTime data) {
            var dataFilter = data.Date;
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return db.Count<RegistoDiario>(x => x.Id != idRegistoDiario && x.IdTurma == idTurma && x.Data == dataFilter) > 0;
            }
        }

        /// <summary>
        /// Lists the published records of a class within one month, newest first, with each
        /// record's reaction from one enrolment, a published-cartaz flag and a count of evaluated
        /// items.
        /// </summary>
        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicadosDaTurmaByMes(int idTurma, int mes, int ano, int idMatricula)
        {
            var datas = Helper.GetDatasInicioFimDoMes(new DateTime(ano, mes, 1));
            // The range runs from 00:00 on the first day to 23:59:59 on the last day, as returned
            // by Helper.GetDatasInicioFimDoMes for the month that holds day 1 of mes/ano.
            DateTime dataInicio = new DateTime(datas.Item1.Year, datas.Item1.Month, datas.Item1.Day);
            DateTime dataFim = new DateTime(datas.Item2.Year, datas.Item2.Month, datas.Item2.Day, 23, 59, 59);
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // The reaction join is restricted to @idMatricula and is a LEFT JOIN, so records
                // without a reaction still appear with a null IdReacao. The cartaz subquery keeps
                // only published cartazes, so COUNT(DISTINCT Publicado) is 1 whenever at least one
                // exists, whichever students are linked; ISNULL turns no match into 0. The
                // evaluation count covers rows of all students in the record whose DeletedOn is
                // null.
                var sql = @"
                    SELECT RegistoDiario.Id, RegistoDiario.Data, RegistoDiarioReacao.IdReacao, 
                           ISNULL(Cartazes.CartazPublicado, CAST(0 AS BIT)) CartazPublicado, 
                           ISNULL(Avaliacoes.TotalAspetosAvaliados, 0) as TotalAspetosAvaliados
                    FROM RegistoDiario
                    LEFT JOIN RegistoDiarioReacao ON RegistoDiario.Id = RegistoDiarioReacao.IdRegistoDiario AND RegistoDiarioReacao.IdMatricula = @idMatricula
                    LEFT JOIN (
                        SELECT IdRegistoDiario, COUNT(DISTINCT Publicado) CartazPublicado
                        FROM RegistoDiarioCartaz c
                        LEFT JOIN RegistoDiarioCartazAlunos on IdCartaz= c.Id
	                    WHERE c.Publicado = 1
                        GROUP BY IdRegistoDiario
                    ) AS Cartazes ON Cartazes.IdRegistoDiario = RegistoDiario.Id
                    LEFT JOIN (
                        SELECT IdRegistoDiario, COUNT(DISTINCT Id) TotalAspetosAvaliados 
                        FROM RegistoDiarioAvaliacao a
	                    WHERE a.DeletedOn IS NULL
                        GROUP BY IdRegistoDiario
                    ) AS Avaliacoes ON Avaliacoes.IdRegistoDiario = RegistoDiario.Id
                    WHERE RegistoDiario.Publicado = 1
                      AND RegistoDiario.IdTurma = @idTurma
                      AND RegistoDiario.Data >= @dataInicio
                      AND RegistoDiario.Data <= @dataFim
                    ORDER BY RegistoDiario.Data DESC
                ";

                return db.SqlList<RegistoDiarioPublicado>(sql, new { idTurma, dataInicio, dataFim, idMatricula });
            }
        }

        /// <summary>
        /// Returns the first reaction of this enrolment to this record, or null when there is none.
        /// </summary>
        public static RegistoDiarioReacao GetReacao(int idRegistoDiario, int idMatricula)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection()) {
                return db.FirstOrDefault<RegistoDiarioReacao>(x => x.IdRegistoDiario == idRegistoDiario && x.IdMatricula == idMatricula);
            }
        }

        /// <summary>
        /// Creates or updates the single reaction of one enrolment to one record, then notifies
        /// without waiting.
        /// </summary>
        public static Result<int> SaveReacao(int idRegistoDiario, int idMatricula, int? idReacao, string comentario, String user, String ip)
        {
            RegistoDiario registoDiario = null;
            RegistoDiarioReacao reg = null;

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                try
                {
                    // These lookups each open their own connection, separate from db. An unknown
                    // record id returns an error before anything is written.
                    registoDiario = GetRegistoDiarioById(idRegistoDiario);
                    if (registoDiario == null) return Result<int>.FromError("Registo diário inválido");
                    reg = GetReacao(idRegistoDiario, idMatricula);
                    if (reg == null) reg = new RegistoDiarioReacao()
                    {
                        IdRegistoDiario = idRegistoDiario,
                        IdMatricula = idMatricula
                    };
                    // Both values are overwritten as given, so a null idReacao or comentario
                    // replaces what was stored.
                    reg.IdReacao = idReacao;
                    reg.Comentario = comentario;

                    db.Save(reg, GetUser(user, ip));
                }
                catch
                {
                    return Result<int>.FromError("Ocorreu um erro ao gravar o registo diário");
                }
            }
            // Started as a background task and not awaited, so the result returns at once, and any
            // outcome of the notification does not reach the caller.
            Task.Factory.StartNew(()
                => RegistoDiarioNotificacoesService.TryNotificarDTRegistoDiarioReacao(registoDiario, idMatricula, idReacao, comentario));

            return Result<int>.FromOk(reg.Id);
        }
        #endregion

        #region Downloads Pais

        /// <summary>
        /// Both ends are whole days and inclusive: the start at 00:00, the end at 23:59:59. The
        /// records' dates are filtered through a join, while the evaluations are filtered by
        /// enrolment.
        /// </summary>
        public static List<RegistoDiarioAvaliacao> GetAvaliacoesDoAlunoEntreDatas(int idMatricula, DateTime dataInicio, DateTime dataFim)
        {
            DateTime dataInicioFilter = dataInicio.Date;
            DateTime dataFimFilter = new DateTime(dataFim.Year, dataFim.Month, dataFim.Day, 23, 59, 59);

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var exp = new JoinSqlBuilder<RegistoDiarioAvaliacao, RegistoDiarioAvaliacao>()
                            .SelectAll<RegistoDiarioAvaliacao>()
                            .Join<RegistoDiarioAvaliacao, RegistoDiario>(x => x.IdRegistoDiario, z => z.Id)
                            .Where<RegistoDiarioAvaliacao>(x => x.IdMatricula == idMatricula)
                            .And<RegistoDiario>(x => x.Data >= dataInicioFilter && x.Data <= dataFimFilter);
                var sql = exp.ToSql();
                return db.SqlList<RegistoDiarioAvaliacao>(sql);
            }
        }

        /// <summary>
        /// Lists every cartaz, published or not, of the records taught by this professor, ordered
        /// by record date with the newest first.
        /// </summary>
        public static List<CartazProfessor> GetCartazesDoProfessor(int idProfessor)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var sql = @"
                    SELECT RegistoDiarioCartaz.Id, RegistoDiarioCartaz.Titulo, RegistoDiario.Data
                    FROM RegistoDiarioCartaz
                    INNER JOIN RegistoDiario ON RegistoDiarioCartaz.IdRegistoDiario = RegistoDiario.Id
                    WHERE RegistoDiario.IdProfessor = @idProfessor
                    ORDER BY RegistoDiario.Data DESC
                ";

                return db.SqlList<CartazProfessor>(sql, new { idProfessor });
            }
        }
        #endregion

        #region Eliminar Cartaz
        /// <summary>
        /// Runs without a transaction, so each step stands on its own. The links and stored files
        /// are removed before the cartaz row, and an error is returned only when that last delete
        /// matches nothing.
        /// </summary>
        public static Result DeleteCartaz(int idCartaz)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // File ids are read before their link rows are deleted, because afterwards they
                // could no longer be found.
                var ficheiros = GetFicheirosCartaz(idCartaz);
                db.Delete<RegistoDiarioCartazAlunos>(x => x.IdCartaz == idCartaz);
                db.Delete<RegistoDiarioCartazFicheiros>(x => x.IdCartaz == idCartaz);
                InovarServices.FileManagerService.DeleteFiles(ficheiros.Select(x => x.IdFicheiro).ToList());
                var sucess = db.Delete<RegistoDiarioCartaz>(x => x.Id == idCartaz);
                if (sucess <= 0) return Result.FromError("Não foi possível eliminar o cartaz");
                return Result.FromOk();
            }
        }

        #endregion

        /// <summary>
        /// Builds the user string passed to every save in this class from the user and ip, with 250
        /// passed as given.
        /// </summary>
        public static String GetUser(String user, String ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
