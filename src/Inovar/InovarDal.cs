// Data layer of the larger program that this library uses: the connection factory, the ORM tables,
// the questionnaire objects, the model store and the active-record rows it reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using Dapper;
using ServiceStack.OrmLite;

namespace InovarDal
{
    public static class AlunosDataConnection
    {
        /// <summary>
        /// Holds one factory per connection string, so repeated DBFactory reads reuse it. Changing
        /// REGISTODIARIO_DB between reads switches to a different factory and database.
        /// </summary>
        private static readonly ConcurrentDictionary<string, OrmLiteConnectionFactory> factories = new ConcurrentDictionary<string, OrmLiteConnectionFactory>();

        /// <summary>
        /// The database named by the REGISTODIARIO_DB setting (a connection string or a file path),
        /// by default registodiario.db in the working folder; an empty database gets db/schema.sql.
        /// </summary>
        public static OrmLiteConnectionFactory DBFactory
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("REGISTODIARIO_DB");
                if (string.IsNullOrWhiteSpace(setting)) setting = "registodiario.db";
                // A setting containing "=" is taken as a whole connection string; anything else is
                // treated as a file path. For example, "data/x.db" becomes "Data
                // Source=data/x.db", and a blank setting becomes "Data Source=registodiario.db".
                var connectionString = setting.Contains("=") ? setting : "Data Source=" + setting;
                // Under a race on first access, GetOrAdd may build more than one factory, but only
                // one is kept and returned to every caller.
                return factories.GetOrAdd(connectionString, cs => new OrmLiteConnectionFactory(cs, ApplySchema));
            }
        }

        private static void ApplySchema(IDbConnection db)
        {
            // Queries sqlite_master, so this needs SQLite. A database with any table at all skips
            // the schema, even if tables the services use are absent.
            if (db.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'") == 0)
            {
                // The schema file is found next to the application binaries, not in the working
                // folder. The whole file is sent in one Execute.
                db.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", "schema.sql")));
            }
        }

        /// <summary>
        /// Opens a connection for this single query and closes it on return.
        /// </summary>
        public static List<T> Select<T>(Expression<Func<T, bool>> predicate)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Select(predicate);
            }
        }

        /// <summary>Fills the target's properties from the row of the table whose column equals the value.</summary>
        internal static void LoadRow(object target, string table, string column, object value)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // Table and column are spliced into the SQL text, and only the value travels as a
                // parameter, so callers pass fixed names. A Dapper dynamic row can be read as a
                // column-to-value dictionary.
                var row = (IDictionary<string, object>)db.QueryFirstOrDefault($"SELECT * FROM {table} WHERE {column} = @value", new { value });
                // With no matching row the target keeps its default values, for example 0 for
                // every int.
                if (row == null) return;
                // Columns are matched to writable properties by name. NULL columns are skipped, so
                // those properties also keep their defaults.
                foreach (var property in target.GetType().GetProperties().Where(p => p.CanWrite && row.ContainsKey(p.Name) && row[p.Name] != null))
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    // SQLite hands back integers as 64-bit values, so Convert.ChangeType turns
                    // them into the property's type. A stored 1 becomes int 1 for OrdenacaoAlunos,
                    // and a stored 0 becomes false for a bool. Nullable properties are converted
                    // to their underlying type, because ChangeType cannot target Nullable<T>.
                    property.SetValue(target, Convert.ChangeType(row[property.Name], type, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
    }
}

namespace InovarDal.AlunosOrmModel
{
    public class RegistoDiario
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public int AnoLetivo { get; set; }
        public int IdProfessor { get; set; }
        public int IdTurma { get; set; }
        public bool Publicado { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioConfiguracao
    {
        public int Id { get; set; }
        public string IdConfiguracao { get; set; }
        public int IdAno { get; set; }
        public int AnoLetivo { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioAvaliacao
    {
        public int Id { get; set; }
        public string IdDescritor { get; set; }
        public string Descritor { get; set; }
        public string Avaliacao { get; set; }
        public int IdAluno { get; set; }
        public int IdMatricula { get; set; }
        public string IdConfiguracao { get; set; }
        public int IdRegistoDiario { get; set; }
        public int? IdTipoEmoji { get; set; }
        public DateTime? DataHora { get; set; }
        public string Texto { get; set; }
        public DateTime? DeletedOn { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioReacao
    {
        public int Id { get; set; }
        public int IdRegistoDiario { get; set; }
        public int IdMatricula { get; set; }
        public int? IdReacao { get; set; }
        public string Comentario { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioCartaz
    {
        public int Id { get; set; }
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string LinkUrl { get; set; }
        public string LinkTexto { get; set; }
        public bool Publicado { get; set; }
        public int IdRegistoDiario { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioCartazFicheiros
    {
        public int Id { get; set; }
        public int IdCartaz { get; set; }
        public int IdFicheiro { get; set; }
        public string NomeFicheiro { get; set; }
        public int Tipo { get; set; }
        public int Ordem { get; set; }
        public string UpdatedBy { get; set; }
    }

    public class RegistoDiarioCartazAlunos
    {
        public int Id { get; set; }
        public int IdAluno { get; set; }
        public int IdCartaz { get; set; }
        public string UpdatedBy { get; set; }
    }

    /// <summary>
    /// Has no Idade property, so the Idade column that DaListaAlunosTurma filters on is not loaded
    /// into these objects.
    /// </summary>
    public class AnoEscolar
    {
        public int PK_AnoEscolar { get; set; }
        public string Designacao { get; set; }
        public int NivelEnsino { get; set; }
    }
}

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>The school's settings row, loaded by the column and value given.</summary>
    public class Configuracao
    {
        /// <summary>
        /// The member name is used as the SQL column name through ToString, so each member must
        /// name a real column of the Configuracao table.
        /// </summary>
        public enum Columns { Fk_Escola }

        public Configuracao(Columns column, object value)
        {
            // Loading happens in the constructor. For a school without a settings row,
            // OrdenacaoAlunos stays 0, and SetStudentsSorted then orders by name.
            AlunosDataConnection.LoadRow(this, nameof(Configuracao), column.ToString(), value);
        }

        public int Fk_Escola { get; set; }
        public bool NumeroNaPautaProcesso { get; set; }
        /// <summary>0 orders students by name, 1 by class number, 2 by process number.</summary>
        public int OrdenacaoAlunos { get; set; }
    }

    /// <summary>An enrolment row, loaded by its id.</summary>
    public class Matricula
    {
        public Matricula(int id)
        {
            // For an unknown id every property stays at its default, so Fk_Aluno reads 0.
            AlunosDataConnection.LoadRow(this, nameof(Matricula), nameof(PK_Matricula), id);
        }

        public int PK_Matricula { get; set; }
        public int Fk_Aluno { get; set; }
        public int Fk_Turma { get; set; }
        public int Fk_Ano { get; set; }
        public int Fk_SituacaoDaMatricula { get; set; }
        public DateTime? DataSituacaoDaMatricula { get; set; }
        public bool DataSituacaoDaMatriculaHasValue => DataSituacaoDaMatricula.HasValue;
    }
}

namespace InovarDal.Utils
{
    /// <summary>Keeps models serialized as JSON under a key in the NewModelPersistence table.</summary>
    public static class NewModelPersistence
    {
        public static void SerializeModel(object model, string key)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // INSERT OR REPLACE overwrites the earlier model only when Chave is a unique or
                // primary key. Serializing with the runtime type keeps the members of a derived
                // model.
                db.Execute("INSERT OR REPLACE INTO NewModelPersistence (Chave, Modelo) VALUES (@key, @modelo)", new { key, modelo = JsonSerializer.Serialize(model, model.GetType()) });
            }
        }

        public static T DeSerializeModel<T>(string key)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var modelo = db.QueryFirstOrDefault<string>("SELECT Modelo FROM NewModelPersistence WHERE Chave = @key", new { key });
                // An absent key returns default(T), which is null for a class. The JSON is read
                // back as T, not as the type it was saved with.
                return modelo == null ? default(T) : JsonSerializer.Deserialize<T>(modelo);
            }
        }

        public static void Delete(string key)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Deleting a key that is not stored changes nothing.
                db.Execute("DELETE FROM NewModelPersistence WHERE Chave = @key", new { key });
            }
        }
    }
}

namespace InovarDal.QuestionariosCommonObjects
{
    /// <summary>
    /// System.Text.Json writes enums as numbers by default, so reordering these members changes
    /// what stored questionnaires mean.
    /// </summary>
    public enum QTipoDeResposta
    {
        SelecaoSimples,
        SelecaoMultipla,
        SeccaoTexto,
        TAREGS
    }

    public class QQuestionario
    {
        public string ID { get; set; }
        public string Titulo { get; set; }
        public DateTime DataCriacao { get; set; }
        public List<QSeccao> Seccoes { get; set; } = new List<QSeccao>();

        public List<QPergunta> GetPerguntas()
        {
            // Sections with a null Perguntas are skipped. Questions come out in the order of the
            // section list and of each section's list, not by Ordem.
            return Seccoes.Where(x => x.Perguntas != null).SelectMany(x => x.Perguntas).ToList();
        }
    }

    public class QSeccao
    {
        public string ID { get; set; }
        public string Nome { get; set; }
        public int Ordem { get; set; }
        public List<QPergunta> Perguntas { get; set; } = new List<QPergunta>();
    }

    public class QPergunta
    {
        public string ID { get; set; }
        public int Ordem { get; set; }
        public string Texto { get; set; }
        public QTipoDeResposta TipoDeResposta { get; set; }
        public bool Ativo { get; set; }
        public bool PodeSerDesativada { get; set; }
        public bool PodeSerApagado { get; set; }
        public bool RespostaObrigatoria { get; set; }
        public string Seccao { get; set; }
        /// <summary>
        /// Has no initializer, unlike the lists above, so it may be null.
        /// </summary>
        public List<QOpcaoResposta> OpcoesDeResposta { get; set; }
    }

    public class QOpcaoResposta
    {
        /// <summary>
        /// With several public constructors and no marked one, System.Text.Json builds objects
        /// through this parameterless one.
        /// </summary>
        public QOpcaoResposta()
        {
        }

        public QOpcaoResposta(string id, string valor, int ordem)
        {
            ID = id;
            Valor = valor;
            Ordem = ordem;
        }

        public string ID { get; set; }
        public string Valor { get; set; }
        public int Ordem { get; set; }

        /// <summary>One option per text, in the given order, each with a new id.</summary>
        public static List<QOpcaoResposta> GetOpcoesFromTexto(List<string> textos)
        {
            // Ordem starts at 1, so ["Sim", "Não"] gives Ordem 1 and 2. Each call makes new Guid
            // ids, so two calls on the same texts give different IDs.
            return textos.Select((texto, i) => new QOpcaoResposta(Guid.NewGuid().ToString(), texto, i + 1)).ToList();
        }
    }
}
