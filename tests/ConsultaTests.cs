/*
 * Covers what a guardian sees of published daily records and how reactions flow back to the
 * teacher. Publishing a record and then a poster queues app messages in the background, so the
 * tests poll the database with EsperaPor before asserting counts. Reads are made per enrolment and
 * student, so the poster, the evaluations and the reaction differ from child to child. Unpublished
 * records, and records dated from a transfer onward, are expected to stay hidden.
 */
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using Xunit;

namespace RegistoDiario.Tests
{
    public class ConsultaTests : Escola
    {
        /// <summary>
        /// Enrolment 12 belongs to student 2 in the seed data; the two ids are passed together to
        /// the per-child queries.
        /// </summary>
        private const int MatriculaAna = 12, Ana = 2;

        [Fact]
        public void Encarregado_ve_registo_publicado_com_cartaz_reage_e_a_educadora_e_avisada()
        {
            Questionario(11);
            var id = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje, publicado: true), "marta", "::1").Value;
            // One message per seeded guardian is expected, including the guardian of the student
            // marked absent today, all under one group id built from the record id.
            Assert.Equal(3, EsperaPor("SELECT COUNT(*) FROM MensagemAlunoApp", 3));
            Assert.Equal(new[] { "ivo@example.org", "rita@example.org", "rui@example.org" }, Le<string>("SELECT Email FROM MensagemAlunoAppDestinatario ORDER BY Email"));
            Assert.Equal($"RegistoDiarioPublicado_{id}", Le<string>("SELECT DISTINCT IdMensagemAgrupada FROM MensagemAlunoApp").Single());

            var cartaz = new Cartaz { Titulo = "Visita", IdRegistoDiario = id, Publicado = true, Alunos = RegistoDiarioCartazService.GetAlunosCartaz(0, id) };
            cartaz.Alunos.Single(x => x.IdAluno == Ana).Selected = true;
            cartaz.Ficheiros.Add(new Anexo(0, 0, "vaca.png", false, TipoFicheiro.Imagem, 1) { Ficheiro = Png });
            RegistoDiarioCartazService.SaveCartaz(cartaz, "marta", "::1");
            // The published poster adds exactly one message, matching its single selected student.
            Assert.Equal(4, EsperaPor("SELECT COUNT(*) FROM MensagemAlunoApp", 4));

            Assert.Equal(id, RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(MatriculaAna).Single().Id);
            var doMes = RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByMes(Turma, Hoje.Month, Hoje.Year, MatriculaAna).Single();
            Assert.True(doMes.CartazPublicado);
            Assert.Equal(3, doMes.TotalAspetosAvaliados);

            var consulta = RegistoDiarioConsultaService.Get(id, MatriculaAna, Ana).Value;
            Assert.Equal("Almoço=Comeu bem", consulta.Descritores.Select(x => x.Nome + "=" + x.Avaliacao).Single());
            Assert.Equal("vaca.png", consulta.Cartaz.Ficheiros.Single().Nome);
            Assert.Equal("Comeu bem", consulta.Grafico.Series.Single().Serie);
            // Enrolment 11 with student 1 is not on the poster, so its view of the same record
            // carries no poster.
            Assert.Null(RegistoDiarioConsultaService.Get(id, 11, 1).Value.Cartaz);

            // Reaction 1 is worded as “Gostei muito” in the notice, which goes to user 7, the only
            // seeded Utilizador.
            Assert.True(RegistoDiarioConsultaService.SaveReacao(id, MatriculaAna, 1, "Adorou", "rita", "::1").Ok);
            Assert.Equal(1, EsperaPor("SELECT COUNT(*) FROM MensagemDestinatario WHERE IdUtilizador = 7", 1));
            var aviso = Le<string>("SELECT Descricao FROM Mensagem").Single();
            Assert.StartsWith("Para o aluno Ana Silva foi marcada a reação de “Gostei muito” e escrito", aviso);
            Assert.EndsWith("Adorou.", aviso);
            Assert.Equal(1, RegistoDiarioConsultaService.Get(id, MatriculaAna, Ana).Value.IdReacao);
            // A reaction from another enrolment must not overwrite the first one: after its notice
            // arrives, enrolment 12 still reports reaction 1.
            RegistoDiarioConsultaService.SaveReacao(id, 11, 2, null, "ivo", "::1");
            EsperaPor("SELECT COUNT(*) FROM MensagemDestinatario WHERE IdUtilizador = 7", 2);
            Assert.Equal(1, RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByMes(Turma, Hoje.Month, Hoje.Year, MatriculaAna).Single().IdReacao);

            Assert.Equal("Registo diário inválido", RegistoDiarioConsultaService.SaveReacao(999, MatriculaAna, 1, null, "rita", "::1").Message);
            Assert.Equal("Registo diário inválido", RegistoDiarioConsultaService.Get(999, MatriculaAna, Ana).Message);
        }

        [Fact]
        public void Registo_nao_publicado_fica_escondido_do_encarregado()
        {
            Questionario(11);
            var id = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            Assert.Empty(RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdTurma(Turma));
            Assert.Empty(RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(MatriculaAna));
            // An unpublished record is not an error for the guardian: Get still returns a value,
            // but with no evaluations.
            Assert.Empty(RegistoDiarioConsultaService.Get(id, MatriculaAna, Ana).Value.Descritores);
        }

        [Fact]
        public void Aluno_transferido_so_ve_registos_anteriores_a_saida()
        {
            Questionario(11);
            var ontem = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje.AddDays(-1), publicado: true), "marta", "::1").Value;
            RegistoDiarioService.SaveRegistoDiario(Registo(Hoje, publicado: true), "marta", "::1");
            EsperaPor("SELECT COUNT(*) FROM MensagemAlunoApp", 6);
            // Both records' three messages each are awaited first. Then enrolment 12 is moved to
            // situation 2 dated today, so only yesterday's record stays visible to it, while the
            // class list still has both.
            Executa("UPDATE Matricula SET Fk_SituacaoDaMatricula = 2, DataSituacaoDaMatricula = @Hoje WHERE PK_Matricula = 12", new { Hoje });

            Assert.Equal(ontem, RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(MatriculaAna).Single().Id);
            Assert.Equal(2, RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdTurma(Turma).Count);
        }
    }
}
