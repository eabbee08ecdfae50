/*
 * Keeps a school's daily class records in the database through static methods, each of which opens
 * and closes its own OrmLite connection. A record belongs to a class and a date, and per-student
 * ratings against configured descriptors, posters, poster attachments and parent reactions all
 * hang off its Id. The multi-table saves and deletes run inside one transaction and roll back on
 * any exception, returning an error result instead of throwing. When a record or poster goes from
 * unpublished to published, or a reaction is saved, a notification service is called only after
 * the data has been stored. Every audit value passed to the saves comes from GetUser.
 */
using Dapper;
using InovarDal;
using InovarDal.AlunosOrmModel;
using ServiceStack.OrmLite;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;

namespace galnevex.Services.RegistoDiario.Repositories
{
    public partial class RegistoDiarioRepository
    {
        #region RegistoDiarioConfiguracao

        /// <summary>
        /// Saves all rows in one call with the same audit value from GetUser.
        /// </summary>
        public static void SaveRegistoDiarioConfiguracao(List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao> toSave, string user, string ip)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                db.SaveAll(toSave, GetUser(user, ip));
            }
        }
        /// <summary>
        /// True only when at least one configuration row with that id was removed; an unknown id
        /// gives false.
        /// </summary>
        public static bool DeleteConfigByIdConfiguracao(string idConfiguracao)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.Delete<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>(x => x.IdConfiguracao == idConfiguracao) > 0;
            }
        }

        #endregion


        /// <summary>
        /// Removes a record with its posters, tagged students and ratings in one transaction; on
        /// any exception everything is rolled back and an empty error message is returned.
        /// </summary>
        public static Responses.Result DeleteRegistoDiario(int idRegistoDiario)
        {
            // Read before the transaction because it finds tagged students by joining through the
            // posters, which are deleted below; after that the join would find nothing.
            var alunosCartaz = GetAlunosCartazDoRegistoDiario(idRegistoDiario);

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        // The record itself goes first, so an id that matches nothing stops here
                        // and leaves the other tables untouched.
                        if (db.Delete<InovarDal.AlunosOrmModel.RegistoDiario>(x => x.Id == idRegistoDiario) == 0)
                        {
                            trans.Rollback();
                            return Responses.Result<int>.FromError("Não foi possível eliminar o registo diário.");
                        }

                        db.Delete<InovarDal.AlunosOrmModel.RegistoDiarioCartaz>(x => x.IdRegistoDiario == idRegistoDiario);
                        // Deletes exactly the tagged-student rows collected above.
                        db.DeleteAll(alunosCartaz);
                        db.Delete<InovarDal.AlunosOrmModel.RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario);

                        trans.Commit();
                        return Responses.Result.FromOk();
                    }
                    catch
                    {
                        trans.Rollback();
                        return Responses.Result<int>.FromError("");
                    }
                }
            }
        }

        /// <summary>
        /// Returns configurations of the same school year, for any of the given years, that belong
        /// to a configuration other than idConfiguracao, i.e. years already claimed elsewhere.
        /// </summary>
        public static List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao> GetConfiguracaoEmUso(int anoLetivo, string idConfiguracao, List<int> anos)
        {
            // An empty or null year list returns an empty list without querying, so Sql.In is
            // never built with no values.
            if (anos == null || !anos.Any())
            {
                return new List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>();
            }

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>(x => x.AnoLetivo == anoLetivo && x.IdConfiguracao != idConfiguracao && Sql.In(x.IdAno, new List<int>(anos)));
            }
        }

        /// <summary>
        /// Null or empty year list counts as success with nothing deleted; otherwise true only when
        /// at least one row was removed.
        /// </summary>
        public static bool DeleteConfiguracaoEmUso(string idConfiguracao, List<int> anos)
        {
            if (anos == null || !anos.Any())
            {
                return true;
            }

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.Delete<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>(x => x.IdConfiguracao == idConfiguracao && Sql.In(x.IdAno, new List<int>(anos))) > 0;
            }
        }

        /// <summary>
        /// True when any stored rating uses this descriptor under this configuration.
        /// </summary>
        public static bool DescritorTemRespostas(string idConfiguracao, string idDescritor)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.Count<InovarDal.AlunosOrmModel.RegistoDiarioAvaliacao>(x => x.IdConfiguracao == idConfiguracao && x.IdDescritor == idDescritor) > 0;
            }
        }

        /// <summary>
        /// Same empty-list short circuit as GetConfiguracaoEmUso, but with no configuration
        /// excluded.
        /// </summary>
        public static List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao> GetConfiguracaoByAnos(List<int> anos, int anoLetivo)
        {
            if (anos == null || !anos.Any())
            {
                return new List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>();
            }

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>(x => x.AnoLetivo == anoLetivo && Sql.In(x.IdAno, new List<int>(anos)));
            }
        }

        public static List<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao> GetConfiguracaoByAnoLetivo(int anoLetivo)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiarioConfiguracao>(x => x.AnoLetivo == anoLetivo);
            }
        }

        #region RegistoDiario (Tabela)

        /// <summary>
        /// Gives callers a non-null record; a blank one has default values, so its Publicado is
        /// false and comparing it to an incoming flag works the same for new and stored records.
        /// </summary>
        public static InovarDal.AlunosOrmModel.RegistoDiario GetRegistoDiarioByIdOrNew(int id)
        {
            var registoDiarioDb = GetRegistoDiarioById(id);
            if (registoDiarioDb == null)
            {
                return new InovarDal.AlunosOrmModel.RegistoDiario();
            }
            return registoDiarioDb;
        }

        public static InovarDal.AlunosOrmModel.RegistoDiario GetRegistoDiarioById(int id)
        {
            // Id 0 marks a record that has not been stored yet, so no query is needed.
            if (id == 0)
            {
                return null;
            }

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetByIdParam<InovarDal.AlunosOrmModel.RegistoDiario>(id);
            }
        }

        /// <summary>
        /// Returns 0 for id 0; an id with no stored record yields the IdTurma of a blank record.
        /// </summary>
        public static int GetIdTurmaDoRegistoDiario(int idRegistoDiario)
        {
            if (idRegistoDiario == 0)
            {
                return 0;
            }

            return GetRegistoDiarioByIdOrNew(idRegistoDiario).IdTurma;
        }

        /// <summary>
        /// Builds the class's record list in two queries, records first and then their posters, and
        /// attaches the posters in memory instead of joining row by row.
        /// </summary>
        public static List<Models.RegistoDiarioTurmaModel> GetRegistosDiariosDaTurma(int idTurma)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Newest date first; the column aliases match the model's properties.
                var sqlRegistosDiarios = $@"
                    SELECT RegistoDiario.Id AS IdRegistoDiario, RegistoDiario.Data, RegistoDiario.Publicado
                    FROM RegistoDiario
                    WHERE RegistoDiario.idTurma = @idTurma
                    ORDER BY RegistoDiario.Data DESC
                ";
                var registosDiarios = db.SqlList<Models.RegistoDiarioTurmaModel>(sqlRegistosDiarios, new { idTurma });
                // A class with no records returns an empty list and skips the poster query, whose
                // IN would otherwise have no values.
                if (registosDiarios == null || !registosDiarios.Any())
                {
                    return new List<Models.RegistoDiarioTurmaModel>();
                }

                var idsRegistosDiarios = registosDiarios.Select(x => x.IdRegistoDiario).ToList();
                // Only the three poster columns the list needs are selected, for all of the
                // class's records at once.
                var cartazCustomSqlBuilder = db.CreateExpression<RegistoDiarioCartaz>()
                    .Select(x => new { x.Id, x.IdRegistoDiario, x.Publicado })
                    .Where(x => Sql.In(x.IdRegistoDiario, idsRegistosDiarios));

                var cartazes = db.SqlList<Models.RegistoDiarioTurmaCartazModel>(cartazCustomSqlBuilder.ToSelectStatement());
                if (cartazes == null || !cartazes.Any())
                {
                    // No posters anywhere leaves each record's Cartazes as the model sets it.
                    return registosDiarios;
                }
                // Groups posters by record so each record finds its own in one dictionary lookup.
                var cartazesPorRegistoDiario = cartazes
                    .GroupBy(x => x.IdRegistoDiario)
                    .ToDictionary(k => k.Key, v => v.ToList());

                foreach (var registoDiario in registosDiarios)
                {
                    if (cartazesPorRegistoDiario.ContainsKey(registoDiario.IdRegistoDiario))
                    {
                        registoDiario.Cartazes = cartazesPorRegistoDiario[registoDiario.IdRegistoDiario];
                    }
                }
                return registosDiarios;
            }
        }

        #endregion


        #region Avaliacoes

        /// <summary>
        /// With idMatricula null every student's ratings for the record are returned; with a value
        /// only that enrolment's.
        /// </summary>
        public static List<InovarDal.AlunosOrmModel.RegistoDiarioAvaliacao> GetAvaliacoesAlunos(int idRegistoDiario, int? idMatricula = null)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                if (idMatricula.HasValue)
                {
                    return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario && x.IdMatricula == idMatricula.Value);
                }
                return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == idRegistoDiario);
            }
        }

        /// <summary>
        /// Stores the record and its ratings in one transaction and returns the record's Id;
        /// publishing notifies guardians afterwards.
        /// </summary>
        public static Responses.Result<int> SaveRegistoDiarioAvaliacoes(Models.RegistoDiarioModel registoDiario, string user, string ip)
        {
            var updatedBy = GetUser(user, ip);
            // Refuses a second record for the same class on the same day; the record's own Id is
            // excluded so editing it does not conflict with itself.
            if (ExisteRegistoDiarioMesmoDia(registoDiario.Id, registoDiario.IdTurma, registoDiario.Data))
            {
                return Responses.Result<int>.FromError("Já existe uma registo diário configurado para a data selecionada.");
            }

            string messageFinal = "Registo diário gravado com sucesso.";
            var registoDiarioDb = GetRegistoDiarioByIdOrNew(registoDiario.Id);
            // Taken from the stored value before it is overwritten, so only a change from
            // unpublished to published notifies; saving an already published record again does
            // not.
            bool publicacaoFoiRealizada = !registoDiarioDb.Publicado && registoDiario.Publicado;

            registoDiarioDb.Id = registoDiario.Id;
            // Only the date part is kept, which lets ExisteRegistoDiarioMesmoDia match on plain
            // equality.
            registoDiarioDb.Data = registoDiario.Data.Date;
            registoDiarioDb.AnoLetivo = registoDiario.AnoLetivo;
            registoDiarioDb.IdProfessor = registoDiario.IdProfessor;
            registoDiarioDb.IdTurma = registoDiario.IdTurma;
            registoDiarioDb.Publicado = registoDiario.Publicado;

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        // For a new record this is expected to fill in registoDiarioDb.Id, which
                        // the ratings below use as their parent key.
                        db.Save(registoDiarioDb, updatedBy);

                        foreach (var aluno in registoDiario.Alunos)
                        {
                            foreach (var avaliacao in aluno.Avaliacoes)
                            {
                                // An existing rating (Id > 0) sent back blank is removed; ratings
                                // with Id 0 go on to be saved whatever their text.
                                if (avaliacao.Id > 0 && string.IsNullOrWhiteSpace(avaliacao.Avaliacao))
                                {
                                    db.DeleteById<RegistoDiarioAvaliacao>(avaliacao.Id);
                                    continue;
                                }

                                var avaliacaoAluno = new RegistoDiarioAvaliacao();
                                avaliacaoAluno.Id = avaliacao.Id;
                                avaliacaoAluno.IdDescritor = avaliacao.IdDescritor;
                                avaliacaoAluno.Avaliacao = avaliacao.Avaliacao;
                                avaliacaoAluno.Descritor = avaliacao.Descritor;

                                avaliacaoAluno.IdAluno = aluno.IdAluno;
                                avaliacaoAluno.IdConfiguracao = aluno.IdConfiguracao;
                                avaliacaoAluno.IdMatricula = aluno.IdMatricula;
                                // Uses the saved record's Id, not the incoming one, so ratings of
                                // a new record point at the row just created.
                                avaliacaoAluno.IdRegistoDiario = registoDiarioDb.Id;
                                db.Save(avaliacaoAluno, GetUser(user, ip));
                            }
                        }

                        trans.Commit();
                    }
                    catch
                    {
                        // Any failure undoes the record and every rating together, and no
                        // notification is sent.
                        trans.Rollback();
                        return Responses.Result<int>.FromError("");
                    }
                }
            }

            // Runs only after a successful commit, so guardians are never told about data that was
            // rolled back.
            if (publicacaoFoiRealizada)
            {
                // Copies the generated Id back onto the model so the notification refers to the
                // stored record.
                registoDiario.Id = registoDiarioDb.Id;
                Services.RegistoDiarioNotificacoesService.TryNotificarEERegistoDiarioPublicado(registoDiario, user, ip);
            }

            return Responses.Result<int>.FromOk(messageFinal, registoDiarioDb.Id);
        }

        /// <summary>
        /// Stores a student's marks of the day for the record's class and date, replacing earlier
        /// ones, and the reaction and text on the student's rows of the record, adding a row when
        /// there is none, in one transaction.
        /// </summary>
        public static Responses.Result SaveAvaliacaoAluno(InovarServices.DALDTOs.AvaliacaoRegistoDiario avaliacao, InovarDal.AlunosOrmModel.RegistoDiario registoDiario, int idProfessor)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        var dia = new { avaliacao.IdAluno, idProfessor, registoDiario.IdTurma, registoDiario.Data, avaliacao.AtividadeParticipativa, avaliacao.Classificacao, avaliacao.Comportamento, avaliacao.Pontualidade, avaliacao.TrabalhoCasa, avaliacao.TrabalhoGrupo };
                        db.Execute("DELETE FROM AvaliacaoDiaria WHERE IdAluno = @IdAluno AND IdProfessor = @idProfessor AND IdTurma = @IdTurma AND date(Data) = date(@Data)", dia);
                        db.Execute(@"INSERT INTO AvaliacaoDiaria (IdAluno, IdProfessor, IdTurma, Data, AtividadeParticipativa, Classificacao, Comportamento, Pontualidade, TrabalhoCasa, TrabalhoGrupo)
                                     VALUES (@IdAluno, @idProfessor, @IdTurma, @Data, @AtividadeParticipativa, @Classificacao, @Comportamento, @Pontualidade, @TrabalhoCasa, @TrabalhoGrupo)", dia);

                        var linhas = db.SelectParam<RegistoDiarioAvaliacao>(x => x.IdRegistoDiario == registoDiario.Id && x.IdMatricula == avaliacao.IdMatricula);
                        if (!linhas.Any())
                        {
                            linhas.Add(new RegistoDiarioAvaliacao { IdAluno = avaliacao.IdAluno, IdMatricula = avaliacao.IdMatricula, IdRegistoDiario = registoDiario.Id });
                        }
                        foreach (var linha in linhas)
                        {
                            linha.IdTipoEmoji = avaliacao.Reacao;
                            linha.Texto = avaliacao.Txt;
                            linha.DataHora = DateTime.Now;
                        }
                        db.SaveAll(linhas);

                        trans.Commit();
                        return Responses.Result.FromOk();
                    }
                    catch
                    {
                        trans.Rollback();
                        return Responses.Result.FromError("");
                    }
                }
            }
        }

        #endregion


        //Cartaz
        public static InovarDal.AlunosOrmModel.RegistoDiarioCartaz GetCartazById(int idCartaz)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetById<InovarDal.AlunosOrmModel.RegistoDiarioCartaz>(idCartaz);
            }
        }

        /// <summary>
        /// Loads the record's posters with their tagged students' names in three steps: posters,
        /// tag rows, then a name lookup for the distinct student ids.
        /// </summary>
        public static List<Models.CartazSimples> GetCartazes(int idRegistoDiario)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var cartazesCustomSqlBuilder = db.CreateExpression<RegistoDiarioCartaz>()
                    .Select(x => new { x.Id, x.Titulo, x.Descricao, x.LinkUrl, x.LinkTexto, x.Publicado })
                    .Where(x => x.IdRegistoDiario == idRegistoDiario);
                var cartazes = db.SqlList<Models.CartazSimples>(cartazesCustomSqlBuilder.ToSelectStatement());
                if (cartazes == null || !cartazes.Any())
                {
                    return new List<Models.CartazSimples>();
                }

                // One IN query fetches the tags of every poster found above.
                var alunosCartazes = db.SelectParam<RegistoDiarioCartazAlunos>(x => Sql.In(x.IdCartaz, cartazes.Select(cartaz => cartaz.Id)));
                if (alunosCartazes == null || !alunosCartazes.Any())
                {
                    return cartazes;
                }

                // The returned collection is used as a lookup from student id to name; students
                // missing from it are left off their posters.
                var alunosCartazesDictionary = InovarServices.EnsinoBasico.UtilService.HashNomesAlunos(alunosCartazes.Select(x => x.IdAluno).Distinct());
                if (alunosCartazesDictionary == null || !alunosCartazesDictionary.Any())
                {
                    return cartazes;
                }

                // Groups tag rows by poster so each poster reads only its own.
                var alunosCartazesDictionarioPorCartaz = alunosCartazes
                                                            .GroupBy(x => x.IdCartaz)
                                                            .ToDictionary(k => k.Key, v => v);

                foreach (var cartaz in cartazes)
                {
                    if (alunosCartazesDictionarioPorCartaz.ContainsKey(cartaz.Id))
                    {
                        foreach (var alunoCartaz in alunosCartazesDictionarioPorCartaz[cartaz.Id])
                        {
                            if (alunosCartazesDictionary.ContainsKey(alunoCartaz.IdAluno))
                            {
                                var nomeAluno = alunosCartazesDictionary[alunoCartaz.IdAluno];
                                // Selected is set true so the model can go back to SaveCartaz,
                                // which stores only selected students.
                                cartaz.Alunos.Add(new Models.CartazAluno()
                                {
                                    IdAluno = alunoCartaz.IdAluno,
                                    Nome = nomeAluno,
                                    Selected = true
                                });
                            }
                        }
                    }
                }
                return cartazes;
            }
        }

        public static List<InovarDal.AlunosOrmModel.RegistoDiarioCartazFicheiros> GetFicheirosCartaz(int idCartaz)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.SelectParam<RegistoDiarioCartazFicheiros>(x => x.IdCartaz == idCartaz);
            }
        }

        /// <summary>
        /// Tag rows are linked to a record only through their poster, so the join on IdCartaz is
        /// filtered by the poster's IdRegistoDiario.
        /// </summary>
        public static List<InovarDal.AlunosOrmModel.RegistoDiarioCartazAlunos> GetAlunosCartazDoRegistoDiario(int idRegistoDiario)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var sqlExp = new ServiceStack.OrmLite.JoinSqlBuilder<RegistoDiarioCartazAlunos, RegistoDiarioCartazAlunos>()
                    .SelectAll<RegistoDiarioCartazAlunos>()
                    .Join<RegistoDiarioCartazAlunos, RegistoDiarioCartaz>(x => x.IdCartaz, z => z.Id)
                    .Where<RegistoDiarioCartaz>(x => x.IdRegistoDiario == idRegistoDiario);

                return db.SqlList<RegistoDiarioCartazAlunos>(sqlExp.ToSql());
            }
        }

        /// <summary>
        /// Saves a poster, replaces its tagged students, adds new attachments and removes deleted
        /// ones in one transaction, returning the poster's Id.
        /// </summary>
        public static Responses.Result<int> SaveCartaz(Models.Cartaz c, string user, string ip)
        {
            var updatedBy = GetUser(user, ip);
            // A non-zero id that no longer exists is treated like a new poster, so its Publicado
            // starts false.
            var cartaz = c.Id != 0 ? GetCartazById(c.Id) ?? new RegistoDiarioCartaz() : new RegistoDiarioCartaz();
            bool publicacaoFoiRealizada = !cartaz.Publicado && c.Publicado;

            cartaz.Id = c.Id;
            cartaz.Titulo = c.Titulo;
            cartaz.Descricao = c.Descricao;
            cartaz.LinkUrl = c.LinkUrl;
            cartaz.LinkTexto = c.LinkTexto;
            cartaz.Publicado = c.Publicado;
            cartaz.IdRegistoDiario = c.IdRegistoDiario;

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        // For a new poster this is expected to set cartaz.Id, which the tag and
                        // file rows below use.
                        db.Save(cartaz, updatedBy);

                        // All existing tags are deleted first and the selected ones written again,
                        // so the stored set always equals the incoming selection; a null or
                        // all-unselected list leaves the poster with no tags.
                        db.Delete<RegistoDiarioCartazAlunos>(exp => exp.Where(z => z.IdCartaz == cartaz.Id));
                        if (c.Alunos != null)
                        {
                            if (c.Alunos.Any(x => x.Selected))
                            {
                                var alunosCartazes = c.Alunos.Where(x => x.Selected).Select(x => new RegistoDiarioCartazAlunos
                                {
                                    IdAluno = x.IdAluno,
                                    IdCartaz = cartaz.Id
                                });
                                db.SaveAll(alunosCartazes, updatedBy);
                            }
                        }

                        if (c.Ficheiros != null && c.Ficheiros.Any())
                        {
                            // An attachment with IdFicheiro 0 has not been stored in the file
                            // manager yet; it is stored there first so the row can keep the
                            // returned file id.
                            var ficheirosSalvar = c.Ficheiros.Where(x => x.IdFicheiro == 0);
                            if (ficheirosSalvar != null && ficheirosSalvar.Any())
                            {
                                foreach (var ficheiro in ficheirosSalvar)
                                {
                                    int idFicheiroGestaoDocumental = InovarServices.FileManagerService.SaveFile(ficheiro.Nome, ficheiro.Ficheiro);
                                    db.Save(new RegistoDiarioCartazFicheiros()
                                    {
                                        Id = ficheiro.Id,
                                        IdCartaz = cartaz.Id,
                                        IdFicheiro = idFicheiroGestaoDocumental,
                                        NomeFicheiro = ficheiro.Nome,
                                        Tipo = (int)ficheiro.Tipo,
                                        Ordem = ficheiro.Ordem,
                                    }, updatedBy);
                                }
                            }

                            // Rows are deleted by their own Id, then the stored files by
                            // IdFicheiro, so both lists come from the same flagged entries.
                            var ficheirosApagar = c.Ficheiros.Where(x => x.Deleted == true);
                            if (ficheirosApagar != null && ficheirosApagar.Any())
                            {
                                db.DeleteByIds<RegistoDiarioCartazFicheiros>(ficheirosApagar.Select(x => x.Id).ToList());
                                InovarServices.FileManagerService.DeleteFiles(ficheirosApagar.Select(x => x.IdFicheiro).ToList());
                            }

                        }

                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        return Responses.Result<int>.FromError("");
                    }
                }
            }

            // Like the record save, only the unpublished-to-published change notifies, and only
            // after commit.
            if (publicacaoFoiRealizada)
            {
                Services.RegistoDiarioNotificacoesService.TryNotificarEECartazPublicado(cartaz, user, ip);
            }

            return Responses.Result<int>.FromOk(cartaz.Id);
        }

        /// <summary>
        /// A null from the file manager becomes a "file not found" error result.
        /// </summary>
        public static Responses.Result<byte[]> GetFileById(int idFicheiro)
        {
            var ficheiro = InovarServices.FileManagerService.TryGetFile(idFicheiro);
            if (ficheiro != null)
            {
                return Responses.Result<byte[]>.FromOk(ficheiro);
            }

            return Responses.Result<byte[]>.FromError("Ficheiro não encontrado");
        }

        /// <summary>
        /// Counts records of the class on the same calendar day other than idRegistoDiario; for a
        /// new record idRegistoDiario is 0, which excludes no stored row.
        /// </summary>
        public static bool ExisteRegistoDiarioMesmoDia(int idRegistoDiario, int idTurma, DateTime data)
        {
            var dataFilter = data.Date;
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.Count<InovarDal.AlunosOrmModel.RegistoDiario>(x => x.Id != idRegistoDiario && x.IdTurma == idTurma && x.Data == dataFilter) > 0;
            }
        }

        /// <summary>
        /// Lists a class's published records whose date falls in the given month, newest first,
        /// with the enrolment's reaction, whether any poster is published and how many ratings each has.
        /// </summary>
        public static List<Models.RegistoDiarioPublicado> GetRegistosDiariosPublicadosDaTurmaByMes(int idTurma, int mes, int ano, int idMatricula)
        {
            // The helper's two dates are rebuilt so the range starts at midnight of the first day
            // and ends at 23:59:59 of the last, keeping late times on the final day inside the
            // filter.
            var datasFiltro = Helpers.Helper.GetDatasInicioFimDoMes(new DateTime(ano, mes, 1));
            var dataInicioFiltro = new DateTime(datasFiltro.Item1.Year, datasFiltro.Item1.Month, datasFiltro.Item1.Day);
            var dataFimFiltro = new DateTime(datasFiltro.Item2.Year, datasFiltro.Item2.Month, datasFiltro.Item2.Day, 23, 59, 59);

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // The reaction join yields the enrolment's reaction, or a null IdReacao when there
                // is none. COUNT(DISTINCT Publicado) over published posters
                // only can be just 1, and ISNULL turns records without any into 0. Ratings are
                // counted only where DeletedOn is null.
                var sql = $@"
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
                return db.SqlList<Models.RegistoDiarioPublicado>(sql, new { idTurma, dataInicio = dataInicioFiltro, dataFim = dataFimFiltro, idMatricula });
            }
        }

        /// <summary>
        /// Null when this enrolment has not reacted to the record.
        /// </summary>
        public static RegistoDiarioReacao GetReacao(int idRegistoDiario, int idMatricula)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                return db.FirstOrDefault<RegistoDiarioReacao>(x => x.IdRegistoDiario == idRegistoDiario && x.IdMatricula == idMatricula);
            }
        }

        /// <summary>
        /// Keeps one reaction per record and enrolment: an existing one is overwritten, otherwise a
        /// new one is created.
        /// </summary>
        public static Responses.Result<int> SaveReacao(int idRegistoDiario, int idMatricula, int? idReacao, string comentario, string user, string ip)
        {
            InovarDal.AlunosOrmModel.RegistoDiario registoDiario = null;
            RegistoDiarioReacao reacaoBD = null;

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                try
                {
                    // An unknown or zero record id is rejected before any reaction is written.
                    registoDiario = GetRegistoDiarioById(idRegistoDiario);
                    if (registoDiario == null)
                    {
                        return Responses.Result<int>.FromError("Registo diário inválido");
                    }

                    reacaoBD = GetReacao(idRegistoDiario, idMatricula);
                    if (reacaoBD == null)
                    {
                        reacaoBD = new RegistoDiarioReacao()
                        {
                            IdRegistoDiario = idRegistoDiario,
                            IdMatricula = idMatricula
                        };
                    }
                    // Both values replace what was stored, so passing null clears a previous
                    // reaction or comment.
                    reacaoBD.IdReacao = idReacao;
                    reacaoBD.Comentario = comentario;

                    db.Save(reacaoBD, GetUser(user, ip));
                }
                catch
                {
                    // Any failure while reading or saving returns this error, and no notification
                    // is started.
                    return Responses.Result<int>.FromError("Ocorreu um erro ao gravar o registo diário");
                }
            }

            //background task
            System.Threading.Tasks.Task.Factory.StartNew(() => Services.RegistoDiarioNotificacoesService.TryNotificarDTRegistoDiarioReacao(registoDiario, idMatricula, idReacao, comentario));

            // Returns without waiting for the notification task, so its outcome does not affect
            // this result.
            return Responses.Result<int>.FromOk(reacaoBD.Id);
        }

        /// <summary>
        /// Returns an enrolment's ratings on records dated from the start of dataInicio's day to
        /// 23:59:59 of dataFim's day, whatever time parts the arguments carry.
        /// </summary>
        public static List<RegistoDiarioAvaliacao> GetAvaliacoesDoAlunoEntreDatas(int idMatricula, DateTime dataInicio, DateTime dataFim)
        {
            var dataInicioFilter = dataInicio.Date;
            // Passing a dataFim at midnight still includes ratings from that whole day.
            var dataFimFilter = new DateTime(dataFim.Year, dataFim.Month, dataFim.Day, 23, 59, 59);

            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Ratings hold no date themselves, so the record is joined to filter on its Data.
                var query = new ServiceStack.OrmLite.JoinSqlBuilder<RegistoDiarioAvaliacao, RegistoDiarioAvaliacao>()
                    .SelectAll<RegistoDiarioAvaliacao>()
                    .Join<RegistoDiarioAvaliacao, InovarDal.AlunosOrmModel.RegistoDiario>(a => a.IdRegistoDiario, rd => rd.Id)
                    .Where<RegistoDiarioAvaliacao>(x => x.IdMatricula == idMatricula)
                    .And<InovarDal.AlunosOrmModel.RegistoDiario>(x => x.Data >= dataInicioFilter && x.Data <= dataFimFilter);

                return db.SqlList<RegistoDiarioAvaliacao>(query.ToSql());
            }
        }

        /// <summary>
        /// Posters are found through their record's IdProfessor; the inner join leaves out posters
        /// whose record does not exist.
        /// </summary>
        public static List<Models.CartazProfessor> GetCartazesDoProfessor(int idProfessor)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var sql = $@"
                    SELECT RegistoDiarioCartaz.Id, RegistoDiarioCartaz.Titulo, RegistoDiario.Data
                    FROM RegistoDiarioCartaz
                    INNER JOIN RegistoDiario ON RegistoDiarioCartaz.IdRegistoDiario = RegistoDiario.Id
                    WHERE RegistoDiario.IdProfessor = @idProfessor
                    ORDER BY RegistoDiario.Data DESC
                ";
                return db.SqlList<Models.CartazProfessor>(sql, new { idProfessor });
            }
        }

        /// <summary>
        /// Deletes the poster with its tagged students, attached file rows and stored files;
        /// success means a poster row with that id was removed.
        /// </summary>
        public static Responses.Result DeleteCartaz(int idCartaz)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var ficheiros = GetFicheirosCartaz(idCartaz);
                db.Delete<RegistoDiarioCartazAlunos>(x => x.IdCartaz == idCartaz);
                db.Delete<RegistoDiarioCartazFicheiros>(x => x.IdCartaz == idCartaz);
                InovarServices.FileManagerService.DeleteFiles(ficheiros.Select(x => x.IdFicheiro).ToList());
                return db.Delete<RegistoDiarioCartaz>(x => x.Id == idCartaz) > 0 ? Responses.Result.FromOk() : Responses.Result.FromError("Não foi possível eliminar o cartaz");
            }
        }

        /// <summary>
        /// Produces the audit value that the saves and deletes above pass along, built from the
        /// user name and IP with the 250 passed to the utility service.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
