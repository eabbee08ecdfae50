/*
 * Checks the teacher's per-day student list, where presence comes from the seeded occurrence rows.
 * Saving one student's behaviour and reaction with a comment is expected to send a notice that
 * quotes the reaction label, the date and the comment.
 */
using System.Linq;
using galnevex.Services.RegistoDiario.Services;
using InovarServices.DALDTOs;
using Xunit;

namespace RegistoDiario.Tests
{
    public class PresencasFaltasTests : Escola
    {
        [Fact]
        public void Lista_do_dia_mostra_estado_e_avaliacao_gravada_e_avisa_a_educadora()
        {
            Questionario(11);
            var id = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            var dia = RegistoDiarioPresencasFaltasService.GetAvaliacoesDosAlunosDoDia(id, Turma, Professor, Hoje, AnoLetivo);
            // Sorted by name; the student absent in the seed shows Ausente and Presenca false.
            Assert.Equal(new[] { "Ana Silva:Presente", "Bruno Costa:Presente", "Carla Dias:Ausente" }, dia.Select(x => x.NomeAluno + ":" + x.EstadoAluno));
            Assert.Equal(new[] { true, true, false }, dia.Select(x => x.Presenca));

            dia[0].Comportamento = 4;
            dia[0].Reacao = 2;
            dia[0].Txt = "Muito atenta";
            dia[2].Comportamento = 3;
            Assert.True(RegistoDiarioPresencasFaltasService.SaveAvaliacaoAluno(dia[0], id, "marta", "::1", "", Professor).Ok);
            // Saves the absent student through SaveAvaliacao, which reports Ok. The reread still
            // expects 0 for that student, and only the first student's 4 comes back.
            Assert.True(RegistoDiarioPresencasFaltasService.SaveAvaliacao(dia[2], id, Professor).Ok);

            var relida = RegistoDiarioPresencasFaltasService.GetAvaliacoesDosAlunosDoDia(id, Turma, Professor, Hoje, AnoLetivo);
            Assert.Equal(new[] { 4, 0, 0 }, relida.Select(x => x.Comportamento));
            // Reaction 2 comes back as emoji code gostei and is worded “Gostei” in the notice.
            Assert.Equal("gostei", relida[0].ReacaoEmojiCode);
            Assert.Equal("Muito atenta", relida[0].Txt);
            Assert.NotNull(relida[0].ReacaoData);
            Assert.Equal("Para o aluno Ana Silva foi marcada a reação de “Gostei” e escrito o seguinte comentário ao registo diário de " + Hoje.ToString("dd/MM/yyyy") + ":\nMuito atenta.",
                Le<string>("SELECT Descricao FROM Mensagem").Single().Replace("\r\n", "\n"));
        }

        [Fact]
        public void Avaliacao_de_registo_inexistente_e_recusada_e_ninguem_e_avisado()
        {
            // An unknown record id is refused before any notice row is written.
            Assert.Equal("Registo diário inválido", RegistoDiarioPresencasFaltasService.SaveAvaliacaoAluno(new AvaliacaoRegistoDiario { IdAluno = 2, IdMatricula = 12 }, 77, "marta", "::1", "", Professor).Message);
            Assert.Empty(Le<string>("SELECT Descricao FROM Mensagem"));
        }
    }
}
