// A fresh database per test with a school, a class of three four-year-olds (one absent today),
// their guardians and the class teacher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarDal;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RegistoDiario.Tests
{
    /// <summary>
    /// Base class for every test class here. xUnit builds a new instance per test, so the
    /// constructor's fresh database is per test. Parallel runs are disabled at assembly level
    /// because the database path lives in a process-wide environment variable.
    /// </summary>
    public abstract class Escola
    {
        /// <summary>
        /// Turma is the seeded class id, and Professor is the value the seeded Utilizador row
        /// carries alongside user id 7.
        /// </summary>
        protected const int Turma = 1, Professor = 5;
        /// <summary>
        /// Read once when the type loads, so every test and the seeded absence share the same day;
        /// AnoLetivo is taken from its year.
        /// </summary>
        protected static readonly DateTime Hoje = DateTime.Today;
        protected static readonly int AnoLetivo = Hoje.Year;
        /// <summary>
        /// Image bytes used wherever a test needs an image attachment.
        /// </summary>
        protected static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        protected Escola()
        {
            // A new file name per instance keeps each test from seeing another test's rows.
            Environment.SetEnvironmentVariable("REGISTODIARIO_DB", Path.Combine(Path.GetTempPath(), $"registodiario-{Guid.NewGuid()}.db"));
            // Students are born on 1 March of AnoLetivo - 4, which puts all three in the
            // 4-year-old year 11; enrolment 11 is marked Ausente today.
            Executa(@"
                INSERT INTO Escola VALUES (1, '500100200', 'Portugal');
                INSERT INTO Configuracao VALUES (1, 0, 1);
                INSERT INTO AnoEscolar VALUES (11, 'Pré-escolar 4 anos', 1, 4), (12, 'Pré-escolar 5 anos', 1, 5);
                INSERT INTO Turma VALUES (1, 'Sala Azul', @AnoLetivo);
                INSERT INTO Aluno VALUES (1, 'Carla Dias', 103, @nascimento), (2, 'Ana Silva', 101, @nascimento), (3, 'Bruno Costa', 102, @nascimento);
                INSERT INTO SituacaoMatricula VALUES (1, 'M', 1), (2, 'TR', 0);
                INSERT INTO Matricula VALUES (11, 1, 1, 11, 3, 1, NULL), (12, 2, 1, 11, 1, 1, NULL), (13, 3, 1, 11, 2, 1, NULL);
                INSERT INTO EncarregadoEducacao VALUES (1, 1, 'Ivo Dias', 'ivo@example.org', 1, 'Pai'), (2, 2, 'Rita Silva', 'rita@example.org', 1, 'Mãe'), (3, 3, 'Rui Costa', 'rui@example.org', 1, 'Pai');
                INSERT INTO Utilizador VALUES (7, 5, 'Educadora Marta');
                INSERT INTO Ocorrencia VALUES (1, 'Presente', 1), (2, 'Ausente', 0);
                INSERT INTO OcorrenciaAluno (FK_Matricula, Data, FK_Ocorrencia) VALUES (11, @Hoje, 2);",
                new { AnoLetivo, nascimento = new DateTime(AnoLetivo - 4, 3, 1), Hoje });
        }

        protected static void Executa(string sql, object param = null)
        {
            // Each helper opens and disposes its own connection, so it always reaches the database
            // named by the current test's environment variable.
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection()) db.Execute(sql, param);
        }

        protected static List<T> Le<T>(string sql, object param = null)
        {
            using (var db = AlunosDataConnection.DBFactory.OpenDbConnection()) return db.Query<T>(sql, param).ToList();
        }

        /// <summary>Waits (at most 10 s) until the count query reaches the total, for the notifications that run in the background.</summary>
        protected static int EsperaPor(string sqlCount, int total)
        {
            int n = 0;
            // The count is read before each sleep, so there is no wait when the total is already
            // met. After 100 tries of 100 ms the last count is returned, which may be below the
            // total; a count above the total is returned as is.
            for (int i = 0; i < 100 && (n = Le<int>(sqlCount).Single()) < total; i++) Thread.Sleep(100);
            return n;
        }

        protected static RegistoDiarioQuestionario Questionario(params int[] anos)
        {
            // ID is left at its default so the call creates a new questionnaire, and Value is
            // taken without checking Ok.
            return QuestionarioService.CreateOrEdit(new RegistoDiarioQuestionario { Anos = anos.ToList() }, AnoLetivo, "marta", "::1").Value;
        }

        /// <summary>A record of the class on that day with every student's lunch marked.</summary>
        protected static RegistoDiarioModel Registo(DateTime data, bool publicado = false)
        {
            // Id 0 yields a blank record for the class with its students and the questionnaire's
            // descriptors, so Questionario must run first.
            var registo = RegistoDiarioService.GetRegistoDiario(0, Turma);
            registo.Data = data;
            registo.IdProfessor = Professor;
            registo.AnoLetivo = AnoLetivo;
            registo.Publicado = publicado;
            var almoco = registo.Descritores.First(x => x.Nome == "Almoço");
            foreach (var aluno in registo.Alunos)
            {
                // Picks the lunch option by student id: student 1 gets index 0, student 2 index 1
                // and student 3 index 2. The reopened grid reads these as Comeu muito bem, Comeu
                // bem and Comeu mal, so the Almoço descriptor needs at least three options.
                aluno.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel { IdDescritor = almoco.Id, Descritor = almoco.Nome, Avaliacao = almoco.AvaliacoesPossiveis[aluno.IdAluno - 1].Avaliacao });
            }
            return registo;
        }
    }
}
