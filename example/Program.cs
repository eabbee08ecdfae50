// Example host: creates a database from the schema, puts in a school year, a class with three
// students and their guardians, then calls each job of the library in turn and prints the results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarDal;

// Everything the example writes goes in one temp folder. The database file is deleted first, so
// each run starts from an empty database and the seed inserts don't collide with rows from an
// earlier run. File.Delete does nothing when the file is absent.
var pasta = Path.Combine(Path.GetTempPath(), "registodiario-example");
Directory.CreateDirectory(pasta);
File.Delete(Path.Combine(pasta, "example.db"));
// Set this before the first DBFactory access. DBFactory reads the variable on every access and
// keys its cached factories by the resulting connection string, here "Data Source=" followed by
// the temp path of example.db.
Environment.SetEnvironmentVariable("REGISTODIARIO_DB", Path.Combine(pasta, "example.db"));
var hoje = DateTime.Today;

// Seeds one school, its settings, three pre-school years, and one class of the current year with
// three enrolled students and one guardian each. The VALUES lists are positional, so they must
// follow each table's column order.
using (var db = AlunosDataConnection.DBFactory.OpenDbConnection())
{
    // The birth date is four years back and the class year is this year, so DaListaAlunosTurma's
    // age rule gives 4 for every student. The enrolments use school year 11, the one the
    // questionnaire targets. Enrolment 13 is marked today with occurrence 2; the other two have no
    // mark and fall back to the occurrence flagged present.
    db.Execute(@"
        INSERT INTO Escola VALUES (1, '500100200', 'Portugal');
        INSERT INTO Configuracao VALUES (1, 0, 1);
        INSERT INTO AnoEscolar VALUES (10, 'Pré-escolar 3 anos', 1, 3), (11, 'Pré-escolar 4 anos', 1, 4), (12, 'Pré-escolar 5 anos', 1, 5);
        INSERT INTO Turma VALUES (1, 'Sala Azul', @ano);
        INSERT INTO Aluno VALUES (1, 'Ana Silva', 101, @nascimento), (2, 'Bruno Costa', 102, @nascimento), (3, 'Carla Dias', 103, @nascimento);
        INSERT INTO SituacaoMatricula VALUES (1, 'M', 1);
        INSERT INTO Matricula VALUES (11, 1, 1, 11, 1, 1, NULL), (12, 2, 1, 11, 2, 1, NULL), (13, 3, 1, 11, 3, 1, NULL);
        INSERT INTO EncarregadoEducacao VALUES (1, 1, 'Rita Silva', 'rita@example.org', 1, 'Mãe'), (2, 2, 'Rui Costa', 'rui@example.org', 1, 'Pai'), (3, 3, 'Ivo Dias', 'ivo@example.org', 1, 'Pai');
        INSERT INTO Utilizador VALUES (7, 5, 'Educadora Marta');
        INSERT INTO Ocorrencia VALUES (1, 'Presente', 1), (2, 'Ausente', 0);
        INSERT INTO OcorrenciaAluno (FK_Matricula, Data, FK_Ocorrencia) VALUES (13, @hoje, 2);",
        new { ano = hoje.Year, nascimento = new DateTime(hoje.Year - 4, 3, 1), hoje });
}

// Polls until the count query reaches total. It tries up to 100 times, 100 ms apart, so it waits
// about 10 seconds at most. After that it returns silently and the output shows only what has
// arrived. Each try opens a new connection, and Using closes it.
void Espera(string sql, int total)
{
    for (int i = 0; i < 100 && AlunosDataConnection.DBFactory.OpenDbConnection().Using(db => db.ExecuteScalar<int>(sql)) < total; i++) Thread.Sleep(100);
}

// Questionnaire configuration
var questionario = QuestionarioService.CreateOrEdit(new RegistoDiarioQuestionario { Anos = new List<int> { 11 } }, hoje.Year, "marta", "127.0.0.1").Value;
// GetPerguntas flattens the sections, so the count covers the questions of every section that has
// a list.
Console.WriteLine($"Questionário '{questionario.Titulo}' com {questionario.GetPerguntas().Count} perguntas; no ano letivo: {QuestionarioService.GetAllQuestionarios(hoje.Year).Value.Count}");

// Daily record
var registo = RegistoDiarioService.GetRegistoDiario(0, 1);
// The record fetched for id 0 and class 1 is completed here before saving. Teacher 5 is the
// professor column of the seeded user row.
registo.IdProfessor = 5;
registo.AnoLetivo = hoje.Year;
registo.Publicado = true;
// First throws if the record offers no descriptor named "Almoço". The marks below and the
// per-student read back both look that descriptor up by name.
var almoco = registo.Descritores.First(x => x.Nome == "Almoço");
foreach (var aluno in registo.Alunos)
{
    // IdAluno % 2 picks the first or second possible answer: students 1 and 3 get index 1, and
    // student 2 gets index 0. The descriptor therefore needs at least two possible answers.
    aluno.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel { IdDescritor = almoco.Id, Descritor = almoco.Nome, Avaliacao = almoco.AvaliacoesPossiveis[aluno.IdAluno % 2].Avaliacao });
}
// Value is the new record's id. The reads below reload the record by that id rather than reuse the
// object in memory.
var idRegisto = RegistoDiarioService.SaveRegistoDiario(registo, "marta", "127.0.0.1").Value;
Console.WriteLine("Registos da turma: " + string.Join(", ", RegistoDiarioService.GetRegistosDiariosDaTurma(1).Select(x => x.Nome)));
foreach (var aluno in RegistoDiarioService.GetRegistoDiario(idRegisto).Alunos)
{
    Console.WriteLine($"  {aluno.Numero} {aluno.Nome}: {aluno.GetAvaliacao()} {aluno.GetAvaliacaoByNomeDescritor("Almoço")}");
}
File.WriteAllBytes(Path.Combine(pasta, "grelha.xlsx"), RegistoDiarioService.GetGridAsExcel(idRegisto));
Console.WriteLine("Grelha em " + Path.Combine(pasta, "grelha.xlsx"));

// Poster with two images and two students, and its EB225 PDF
var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
// The poster is tied to the saved record, so its reactions, consultation and report all reach it
// through idRegisto.
var cartaz = new Cartaz { Titulo = "Visita à quinta", Descricao = "Vimos os animais.\nDepois lanchámos.", LinkTexto = "Fotos", LinkUrl = "https://example.org/fotos", IdRegistoDiario = idRegisto, Publicado = true };
// GetAlunosCartaz is asked with poster id 0 for the record's students. All of them except student
// 3 are ticked, so the reloaded poster should list two.
cartaz.Alunos = RegistoDiarioCartazService.GetAlunosCartaz(0, idRegisto);
cartaz.Alunos.Where(x => x.IdAluno != 3).ToList().ForEach(x => x.Selected = true);
// Both attachments carry the same bytes. The last constructor argument gives them order 1 and 2.
cartaz.Ficheiros.Add(new Anexo(0, 0, "vaca.png", false, TipoFicheiro.Imagem, 1) { Ficheiro = png });
cartaz.Ficheiros.Add(new Anexo(0, 0, "porco.png", false, TipoFicheiro.Imagem, 2) { Ficheiro = png });
var idCartaz = RegistoDiarioCartazService.SaveCartaz(cartaz, "marta", "127.0.0.1").Value;
var lido = RegistoDiarioCartazService.GetCartaz(idCartaz);
Console.WriteLine($"Cartaz '{lido.Titulo}': ficheiros {string.Join(", ", lido.Ficheiros.Select(x => x.Nome))}; alunos {string.Join(", ", lido.Alunos.Where(x => x.Selected).Select(x => x.Nome))}");
// Compares the stored bytes of the first attachment with the bytes sent, element by element.
Console.WriteLine("Ficheiro descarregado igual: " + RegistoDiarioCartazService.GetFicheiroById(lido.Ficheiros[0].IdFicheiro).Value.SequenceEqual(png));
File.WriteAllBytes(Path.Combine(pasta, "eb225.pdf"), RegistoDiarioReportsService.GenerateEB225(idCartaz));
Console.WriteLine("EB225 em " + Path.Combine(pasta, "eb225.pdf"));

// Guardians: the notifications run in the background
Espera("SELECT COUNT(*) FROM MensagemAlunoApp", 5);
// Dapper fills the tuple by column position, Email then Titulo, and prints one line per recipient
// row.
AlunosDataConnection.DBFactory.OpenDbConnection().Using(db => db.Query<(string, string)>("SELECT Email, Titulo FROM MensagemAlunoApp m JOIN MensagemAlunoAppDestinatario d ON d.IdMensagem = m.Id").ToList())
    .ForEach(m => Console.WriteLine($"Mensagem para {m.Item1}: {m.Item2}"));
Console.WriteLine("Publicados (matrícula 11): " + RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(11).Count + ", no mês: " + RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByMes(1, hoje.Month, hoje.Year, 11).Count);
// Reads the record as the guardian of enrolment 11 sees it. Cartaz may be null, hence the ?. in
// the output.
var consulta = RegistoDiarioConsultaService.Get(idRegisto, 11, 1).Value;
Console.WriteLine($"Consulta: {string.Join(", ", consulta.Descritores.Select(x => x.Nome + " = " + x.Avaliacao))}; cartaz '{consulta.Cartaz?.Titulo}' com {consulta.Cartaz?.Ficheiros.Count} ficheiros; gráfico '{consulta.Grafico.Titulo}'");
Console.WriteLine("Reação gravada: " + RegistoDiarioConsultaService.SaveReacao(idRegisto, 11, 1, "Adorou o almoço", "rita", "127.0.0.1").Ok);
// Id 999 was never created, so this prints the service's message rather than Ok.
Console.WriteLine("Reação a registo inexistente: " + RegistoDiarioConsultaService.SaveReacao(999, 11, 1, null, "rita", "127.0.0.1").Message);
// Waits for the single internal message before the attendance section prints the Mensagem table.
Espera("SELECT COUNT(*) FROM Mensagem", 1);

// Attendance marks
var dia = RegistoDiarioPresencasFaltasService.GetAvaliacoesDosAlunosDoDia(idRegisto, 1, 5, hoje, hoje.Year);
// Student 3 should show the absence seeded for today. The others have no mark and show the
// occurrence flagged present.
dia.ForEach(x => Console.WriteLine($"  {x.Numero} {x.NomeAluno}: {x.EstadoAluno}"));
// Only the first student's marks are changed. They are saved, then read back with a fresh query to
// show what was stored.
dia[0].Comportamento = 5;
dia[0].Reacao = 2;
dia[0].Txt = "Esteve muito atenta";
Console.WriteLine("Avaliação do aluno gravada: " + RegistoDiarioPresencasFaltasService.SaveAvaliacaoAluno(dia[0], idRegisto, "marta", "127.0.0.1", "", 5).Ok);
var relido = RegistoDiarioPresencasFaltasService.GetAvaliacoesDosAlunosDoDia(idRegisto, 1, 5, hoje, hoje.Year)[0];
Console.WriteLine($"  {relido.NomeAluno}: comportamento {relido.Comportamento}, reação {relido.ReacaoEmojiCode}, '{relido.Txt}'");
AlunosDataConnection.DBFactory.OpenDbConnection().Using(db => db.Query<string>("SELECT Descricao FROM Mensagem").ToList())
    .ForEach(m => Console.WriteLine("Mensagem para a educadora: " + m));

// Deletion
Console.WriteLine("Apagar questionário em uso: " + QuestionarioService.Delete(questionario.ID).Message);
// Id 0 was never saved, so its Message is printed rather than Ok.
Console.WriteLine("Apagar cartaz: " + RegistoDiarioCartazService.DeleteCartaz(idCartaz).Ok + ", registo: " + RegistoDiarioService.DeleteRegistoDiario(idRegisto).Ok + ", registo 0: " + RegistoDiarioService.DeleteRegistoDiario(0).Message);
Console.WriteLine("Apagar questionário: " + QuestionarioService.Delete(questionario.ID).Ok);

static class Ligacao
{
    /// <summary>
    /// Runs f on the connection and disposes the connection afterwards, even when f throws. This
    /// lets a connection be opened, queried and closed in one expression.
    /// </summary>
    public static T Using<T>(this System.Data.IDbConnection db, Func<System.Data.IDbConnection, T> f)
    {
        using (db) return f(db);
    }
}
