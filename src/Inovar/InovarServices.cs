// Services of the larger program that this library calls: school years, classes and their
// students, enrolments, guardians, users, files, attendance, emojis and messages, read from and
// written to the tables of db/schema.sql.
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarDal;
using InovarDal.AlunosOrmModel;
using InovarDal.DALENSINOBASICO;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices
{
    /// <summary>
    /// The explicit values are compared as ints with the NivelEnsino column of AnoEscolar.
    /// </summary>
    public enum NivelEnsino
    {
        PRE_ESCOLAR = 1,
        CICLO_PRIMEIRO = 2,
        CICLO_ENSINO_MEDIO = 3
    }

    /// <summary>The school's country, from the Pais column of the Escola table.</summary>
    public static class Culture
    {
        public enum Country { Portugal, Angola, CaboVerde }

        public static Country GetCountry()
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Reads Pais from the first Escola row. Enum.TryParse is case-sensitive here and
                // also accepts numbers, so "Angola" or "1" gives Angola. "Cabo Verde" with a
                // space, an unknown name, or no row at all falls back to Portugal.
                return Enum.TryParse(db.QueryFirstOrDefault<string>("SELECT Pais FROM Escola"), out Country country) ? country : Country.Portugal;
            }
        }
    }

    public static class TurmaService
    {
        public static int GetAnoLectivoTurma(int idTurma)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // An unknown class gives 0.
                return db.QueryFirstOrDefault<int>("SELECT AnoLetivo FROM Turma WHERE PK_Turma = @idTurma", new { idTurma });
            }
        }
    }

    /// <summary>Stores files in the Ficheiro table.</summary>
    public static class FileManagerService
    {
        public static int SaveFile(string nome, byte[] conteudo)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // last_insert_rowid runs on the same connection right after the insert, so it
                // returns this file's new Id.
                return db.ExecuteScalar<int>("INSERT INTO Ficheiro (Nome, Conteudo) VALUES (@nome, @conteudo); SELECT last_insert_rowid();", new { nome, conteudo });
            }
        }

        public static void DeleteFiles(List<int> ids)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Dapper expands the list into the IN clause, one parameter per id.
                db.Execute("DELETE FROM Ficheiro WHERE Id IN @ids", new { ids });
            }
        }

        public static byte[] TryGetFile(int id)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // An unknown id gives null.
                return db.QueryFirstOrDefault<byte[]>("SELECT Conteudo FROM Ficheiro WHERE Id = @id", new { id });
            }
        }
    }
}

namespace InovarServices.DALDTOs
{
    /// <summary>
    /// Filled by Dapper through the column aliases in DaListaAlunosTurma, so the property names
    /// must match those aliases.
    /// </summary>
    public class DTOAlunoDaTurmaEDisciplina
    {
        public int FK_Matricula { get; set; }
        public int PK_Aluno { get; set; }
        public string NomeAluno { get; set; }
        public int Processo { get; set; }
        public int Ordem { get; set; }
        public int FK_Ano { get; set; }
        /// <summary>
        /// 0 when the age calculation was not asked for or no school year has that age.
        /// </summary>
        public int IdAnoAlunoPelaIdade { get; set; }
        public int FK_Situacao { get; set; }
        public string AbreviaturaSituacao { get; set; }
    }

    public class DTOEncarregadoEducacao
    {
        public int PK_EncarregadoEducacao { get; set; }
        public string Email { get; set; }
        public int Tipo { get; set; }
        public string Parentesco { get; set; }
    }

    public class DTOOcorrencia
    {
        public int PK_Ocorrencia { get; set; }
        public string NomeOcorrencia { get; set; }
    }

    /// <summary>A student's attendance and the teacher's marks of the day.</summary>
    public class DTOAvaliacaoDiaria : DTOOcorrencia
    {
        public int AtividadeParticipativa { get; set; }
        public int Classificacao { get; set; }
        public int Comportamento { get; set; }
        public int Pontualidade { get; set; }
        public int TrabalhoCasa { get; set; }
        public int TrabalhoGrupo { get; set; }
    }

    public class AvaliacaoRegistoDiario : DTOAvaliacaoDiaria
    {
        public int IdAluno { get; set; }
        public int IdMatricula { get; set; }
        public string NomeAluno { get; set; }
        public int NumeroProcesso { get; set; }
        public int Numero { get; set; }
        public string EstadoAluno { get; set; }
        public bool Presenca { get; set; }
        public int? Reacao { get; set; }
        public string ReacaoEmojiCode { get; set; }
        public DateTime? ReacaoData { get; set; }
        public string Txt { get; set; }
    }
}

namespace InovarServices.EnsinoBasico
{
    public class UtilService
    {
        public static Dictionary<int, AnoEscolar> HashNomeAnoEscolar(List<int> ids)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // ToDictionary relies on PK_AnoEscolar being unique. Ids with no row are simply
                // absent from the result.
                return db.Query<AnoEscolar>("SELECT * FROM AnoEscolar WHERE PK_AnoEscolar IN @ids", new { ids }).ToDictionary(x => x.PK_AnoEscolar);
            }
        }

        public static Dictionary<int, AnoEscolar> HashNomeAnoEscolarByNiveisEnsino(NivelEnsino[] niveis)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // The enum values are passed as ints, so they compare with the integer NivelEnsino
                // column.
                return db.Query<AnoEscolar>("SELECT * FROM AnoEscolar WHERE NivelEnsino IN @niveis", new { niveis = niveis.Select(x => (int)x).ToList() }).ToDictionary(x => x.PK_AnoEscolar);
            }
        }

        public static Dictionary<int, string> HashNomesAlunos(IEnumerable<int> ids)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // The ids are copied to a list so Dapper can expand them. Unknown ids are absent
                // from the dictionary.
                return db.Query<(int, string)>("SELECT PK_Aluno, Nome FROM Aluno WHERE PK_Aluno IN @ids", new { ids = ids.ToList() }).ToDictionary(x => x.Item1, x => x.Item2);
            }
        }

        /// <summary>The audit value "user (ip)", cut to maxLength characters.</summary>
        public static string BuildBySubSonic(string user, string ip, int maxLength)
        {
            var by = $"{user} ({ip})";
            return by.Length > maxLength ? by.Substring(0, maxLength) : by;
        }
    }

    public class TurmaServiceNovoLayout
    {
        /// <summary>
        /// The class's enrolments; with calculaAnoAlunoPelaIdade, IdAnoAlunoPelaIdade is the school
        /// year whose Idade is the student's age in the class's school year.
        /// </summary>
        public List<DTOAlunoDaTurmaEDisciplina> DaListaAlunosTurma(int idTurma, bool calculaAnoAlunoPelaIdade)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // The age uses only years: class year minus birth year. A student born in any
                // month of 2021 counts as 4 in class year 2025. If no school year has that age,
                // IFNULL gives 0. If several do, the scalar subquery takes its first row. The LEFT
                // JOIN keeps enrolments without a situation, with a null abbreviation, and no
                // situation is filtered out.
                return db.Query<DTOAlunoDaTurmaEDisciplina>(@"
                    SELECT m.PK_Matricula AS FK_Matricula, a.PK_Aluno, a.Nome AS NomeAluno, a.Processo, m.Ordem, m.Fk_Ano AS FK_Ano,
                           m.Fk_SituacaoDaMatricula AS FK_Situacao, s.Abreviatura AS AbreviaturaSituacao,
                           CASE WHEN @calculaAnoAlunoPelaIdade THEN IFNULL((SELECT PK_AnoEscolar FROM AnoEscolar
                                WHERE Idade = t.AnoLetivo - CAST(strftime('%Y', a.DataNascimento) AS INTEGER)), 0) ELSE 0 END AS IdAnoAlunoPelaIdade
                    FROM Matricula m
                    INNER JOIN Aluno a ON a.PK_Aluno = m.Fk_Aluno
                    INNER JOIN Turma t ON t.PK_Turma = m.Fk_Turma
                    LEFT JOIN SituacaoMatricula s ON s.PK_Situacao = m.Fk_SituacaoDaMatricula
                    WHERE m.Fk_Turma = @idTurma", new { idTurma, calculaAnoAlunoPelaIdade }).ToList();
            }
        }
    }

    public class MatriculaService
    {
        public int DaIDAlunoDaMatricula(int idMatricula)
        {
            // An unknown enrolment yields 0.
            return new Matricula(idMatricula).Fk_Aluno;
        }
    }

    public static class AlunoService
    {
        public static string GetNomeAluno(int idAluno)
        {
            // An unknown student gives an empty string rather than null.
            return UtilService.HashNomesAlunos(new[] { idAluno }).TryGetValue(idAluno, out var nome) ? nome : "";
        }
    }

    public class OcorrenciaService
    {
        public int DaPKOcorrenciaAssiduidadeAlunoPresenta()
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Returns the first occurrence flagged present, or 0 when none is.
                return db.QueryFirstOrDefault<int>("SELECT PK_Ocorrencia FROM Ocorrencia WHERE Presenca = 1");
            }
        }
    }

    public static class ExpAssiduidade
    {
        /// <summary>The attendance occurrence marked for the enrolment on that day, or null.</summary>
        public static DTOOcorrencia GetOcorrenciaAluno(int idMatricula, DateTime data)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // date() drops the time on both sides, so a mark stored at 10:30 matches any time
                // on the same day. If there are several marks, the first row returned wins.
                return db.QueryFirstOrDefault<DTOOcorrencia>(@"
                    SELECT o.PK_Ocorrencia, o.NomeOcorrencia FROM OcorrenciaAluno oa
                    INNER JOIN Ocorrencia o ON o.PK_Ocorrencia = oa.FK_Ocorrencia
                    WHERE oa.FK_Matricula = @idMatricula AND date(oa.Data) = date(@data)", new { idMatricula, data });
            }
        }
    }

    public class AvaliacoesRegistoDiarioConsulta
    {
        /// <summary>
        /// The student's attendance on the day (present when no occurrence is marked) with the
        /// teacher's marks of that day in the class.
        /// </summary>
        public DTOAvaliacaoDiaria GetAvalicoesRegisto(int idAluno, int idProfessor, int idTurma, DateTime data)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // With no marks row for that student, teacher, class and day, a new object with
                // every mark at 0 is returned.
                var avaliacao = db.QueryFirstOrDefault<DTOAvaliacaoDiaria>(@"
                    SELECT * FROM AvaliacaoDiaria
                    WHERE IdAluno = @idAluno AND IdProfessor = @idProfessor AND IdTurma = @idTurma AND date(Data) = date(@data)", new { idAluno, idProfessor, idTurma, data }) ?? new DTOAvaliacaoDiaria();
                // 0 when the student has no enrolment in the class. Then no occurrence is found
                // and the student counts as present.
                var idMatricula = db.QueryFirstOrDefault<int>("SELECT PK_Matricula FROM Matricula WHERE Fk_Aluno = @idAluno AND Fk_Turma = @idTurma", new { idAluno, idTurma });
                // A missing mark means present, so the first occurrence flagged present is used
                // instead. GetOcorrenciaAluno opens its own second connection while this one is
                // still open.
                var ocorrencia = ExpAssiduidade.GetOcorrenciaAluno(idMatricula, data)
                    ?? db.QueryFirstOrDefault<DTOOcorrencia>("SELECT PK_Ocorrencia, NomeOcorrencia FROM Ocorrencia WHERE Presenca = 1");
                // When no occurrence is flagged present either, PK_Ocorrencia is 0 and
                // NomeOcorrencia is null.
                avaliacao.PK_Ocorrencia = ocorrencia?.PK_Ocorrencia ?? 0;
                avaliacao.NomeOcorrencia = ocorrencia?.NomeOcorrencia;
                return avaliacao;
            }
        }
    }

    /// <summary>Translates emoji ids to their codes, read once from the TipoEmoji table.</summary>
    public class RegistoDiarioTradutorEmojis : IDisposable
    {
        private Dictionary<int, string> codigos;

        public static RegistoDiarioTradutorEmojis Create()
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // The codes are read once, so later changes to TipoEmoji are not seen by this
                // instance. ToDictionary requires each Id to be unique.
                return new RegistoDiarioTradutorEmojis { codigos = db.Query<(int, string)>("SELECT Id, Codigo FROM TipoEmoji").ToDictionary(x => x.Item1, x => x.Item2) };
            }
        }

        public string TranslateToEmojiById(int? id)
        {
            // A null id or an id missing from the table gives an empty string.
            return id.HasValue && codigos.TryGetValue(id.Value, out var codigo) ? codigo : "";
        }

        public void Dispose()
        {
            // Dispose drops the table, so the instance must not be used for lookups afterwards.
            codigos = null;
        }
    }
}

namespace InovarServices.API.Alunos
{
    public static class AlunosService
    {
        /// <summary>
        /// Orders the students as the school's OrdenacaoAlunos setting says: 1 by class number, 2 by
        /// process number, otherwise by name; ties go by name.
        /// </summary>
        public static void SetStudentsSorted<T>(ref IEnumerable<T> alunos, Func<T, string> nome, Func<T, int> ordem, Func<T, int> processo, AppItem appItem, int idEscola)
        {
            var ordenacao = new Configuracao(Configuracao.Columns.Fk_Escola, idEscola).OrdenacaoAlunos;
            // OrdenacaoAlunos 1 sorts by class number, 2 by process number, and anything else,
            // including the 0 of a school without settings, by name. For example, class numbers 3,
            // 1, 2 come out as 1, 2, 3.
            var ordenados = ordenacao == 1 ? alunos.OrderBy(ordem) : ordenacao == 2 ? alunos.OrderBy(processo) : alunos.OrderBy(nome);
            // ThenBy breaks ties by name. ToList sorts once and hands the caller a materialized
            // list through the ref parameter.
            alunos = ordenados.ThenBy(nome).ToList();
        }
    }
}

namespace InovarServices.API.SIGEWeb.Models
{
    public class NamedItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}

namespace InovarServices.GLOBAL_
{
    public class UtilService
    {
        public List<int> GetSituacoesMatriculado()
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // An empty list when no situation is flagged enrolled.
                return db.Query<int>("SELECT PK_Situacao FROM SituacaoMatricula WHERE Matriculado = 1").ToList();
            }
        }
    }

    public class MatriculaService
    {
        /// <summary>The first guardian of the enrolment's student, or null.</summary>
        public DTOEncarregadoEducacao DaDadosEncarregadoEducacaoPelaMatricula(int idMatricula, AppItem appItem)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Ordering by PK_EncarregadoEducacao makes the guardian with the lowest id the one
                // returned. It is null when the student has none.
                return db.QueryFirstOrDefault<DTOEncarregadoEducacao>(@"
                    SELECT ee.PK_EncarregadoEducacao, ee.Email, ee.Tipo, ee.Parentesco FROM EncarregadoEducacao ee
                    INNER JOIN Matricula m ON m.Fk_Aluno = ee.Fk_Aluno
                    WHERE m.PK_Matricula = @idMatricula ORDER BY ee.PK_EncarregadoEducacao", new { idMatricula });
            }
        }
    }

    public static class UtilizadoresService
    {
        /// <summary>The user account of the teacher, 0 when there is none.</summary>
        public static int GetIdUtilizador(int idProfessor)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Returns the first matching account, or 0 when the teacher has none.
                return db.QueryFirstOrDefault<int>("SELECT PK_Utilizador FROM Utilizador WHERE Fk_Professor = @idProfessor", new { idProfessor });
            }
        }
    }

    public static class EscolaService
    {
        public static string GetNIFEscola(int idEscola, AppItem appItem)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Null when the school id is unknown.
                return db.QueryFirstOrDefault<string>("SELECT NIF FROM Escola WHERE PK_Escola = @idEscola", new { idEscola });
            }
        }
    }
}

namespace InovarServices.GLOBAL_.Mensagens
{
    /// <summary>
    /// Read-only carriers. Their values are fixed when they are built and only read when the
    /// messages are stored.
    /// </summary>
    public class MensagemAlunoAppEmissor
    {
        public MensagemAlunoAppEmissor(int idUtilizador, string nome, int tipo, string email)
        {
            IdUtilizador = idUtilizador;
            Nome = nome;
            Tipo = tipo;
            Email = email;
        }

        public int IdUtilizador { get; }
        public string Nome { get; }
        public int Tipo { get; }
        public string Email { get; }
    }

    public class MensagemAlunoAppDestinatario
    {
        public MensagemAlunoAppDestinatario(string email, int tipo, string parentesco, bool notificaEmail, int idEncarregadoEducacao, bool notificaApp)
        {
            Email = email;
            Tipo = tipo;
            Parentesco = parentesco;
            NotificaEmail = notificaEmail;
            IdEncarregadoEducacao = idEncarregadoEducacao;
            NotificaApp = notificaApp;
        }

        public string Email { get; }
        public int Tipo { get; }
        public string Parentesco { get; }
        public bool NotificaEmail { get; }
        public int IdEncarregadoEducacao { get; }
        public bool NotificaApp { get; }
    }

    public class MensagemAlunoApp
    {
        public MensagemAlunoApp(string id, int anoLetivo, int idAluno, string titulo, string subtitulo, string mensagem, DateTime data, AppItem appItem, int idTurma,
            MensagemAlunoAppEmissor emissor, MensagemAlunoAppDestinatario destinatario, bool lida, string link, string idMensagemAgrupada, string referencia)
        {
            Id = id;
            AnoLetivo = anoLetivo;
            IdAluno = idAluno;
            Titulo = titulo;
            Subtitulo = subtitulo;
            Mensagem = mensagem;
            Data = data;
            AppItem = appItem;
            IdTurma = idTurma;
            Emissor = emissor;
            Destinatario = destinatario;
            Lida = lida;
            Link = link;
            IdMensagemAgrupada = idMensagemAgrupada;
            Referencia = referencia;
        }

        public string Id { get; }
        public int AnoLetivo { get; }
        public int IdAluno { get; }
        public string Titulo { get; }
        public string Subtitulo { get; }
        public string Mensagem { get; }
        public DateTime Data { get; }
        public AppItem AppItem { get; }
        public int IdTurma { get; }
        public MensagemAlunoAppEmissor Emissor { get; }
        public MensagemAlunoAppDestinatario Destinatario { get; }
        public bool Lida { get; }
        public string Link { get; }
        public string IdMensagemAgrupada { get; }
        public string Referencia { get; }
    }

    public static class MensagensAlunosService
    {
        /// <summary>Stores each message for the guardians' app with its recipient; an unset date becomes now.</summary>
        public static void SaveMensagens(List<MensagemAlunoApp> mensagens, string nifEscola, string user, string ip)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Each message is stored as two rows on the one connection. The recipient row is
                // keyed by the message's own Id, so Ids must be unique across messages. Emissor
                // and Destinatario must be set, because both are read here.
                foreach (var m in mensagens)
                {
                    db.Execute(@"INSERT INTO MensagemAlunoApp (Id, NifEscola, AnoLetivo, IdAluno, IdTurma, Titulo, Mensagem, Data, IdUtilizadorEmissor, IdMensagemAgrupada, Referencia, UpdatedBy)
                                 VALUES (@Id, @nifEscola, @AnoLetivo, @IdAluno, @IdTurma, @Titulo, @Mensagem, @data, @idUtilizador, @IdMensagemAgrupada, @Referencia, @updatedBy)",
                        new { m.Id, nifEscola, m.AnoLetivo, m.IdAluno, m.IdTurma, m.Titulo, m.Mensagem, data = m.Data == default(DateTime) ? DateTime.Now : m.Data, idUtilizador = m.Emissor.IdUtilizador, m.IdMensagemAgrupada, m.Referencia, updatedBy = EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250) });
                    db.Execute("INSERT INTO MensagemAlunoAppDestinatario (IdMensagem, IdEncarregadoEducacao, Email, Tipo, Parentesco) VALUES (@Id, @IdEncarregadoEducacao, @Email, @Tipo, @Parentesco)",
                        new { m.Id, m.Destinatario.IdEncarregadoEducacao, m.Destinatario.Email, m.Destinatario.Tipo, m.Destinatario.Parentesco });
                }
            }
        }
    }

    public class MensagensService
    {
        /// <summary>Stores an internal message with one recipient row per user.</summary>
        public void EnviaMensagemByInovar(List<int> idsUtilizadores, string titulo, string descricao)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // last_insert_rowid on the same connection gives the new message's id for the
                // recipient rows.
                var idMensagem = db.ExecuteScalar<int>("INSERT INTO Mensagem (Titulo, Descricao, Data) VALUES (@titulo, @descricao, @data); SELECT last_insert_rowid();", new { titulo, descricao, data = DateTime.Now });
                // Dapper runs the insert once per element of the sequence, one row per user. An
                // empty list stores the message with no recipients.
                db.Execute("INSERT INTO MensagemDestinatario (IdMensagem, IdUtilizador) VALUES (@idMensagem, @idUtilizador)", idsUtilizadores.Select(idUtilizador => new { idMensagem, idUtilizador }));
            }
        }
    }
}
