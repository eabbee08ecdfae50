/*
 * Drives QuestionarioService through create, read, edit and delete, plus the rules that tie school
 * years to questionnaires. A year can belong to only one questionnaire per school year, and a
 * questionnaire with answers can't be deleted. The years offered depend on the school's country.
 */
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using Xunit;

namespace RegistoDiario.Tests
{
    public class QuestionarioTests : Escola
    {
        [Fact]
        public void Questionario_e_criado_lido_editado_e_apagado()
        {
            var criado = Questionario(11);
            var lido = QuestionarioService.GetQuestionarioById(criado.ID).Value;
            Assert.Equal("Pré-escolar 4 anos", lido.Titulo);
            // A new questionnaire is expected to come with six default questions, and its title is
            // built from the chosen years' names.
            Assert.Equal(6, lido.GetPerguntas().Count);
            Assert.Equal(new[] { "Duras", "Normais", "Moles", "Diarreia", "Inexistentes" }, lido.GetPerguntas().Single(x => x.Texto == "Fezes").OpcoesDeResposta.Select(x => x.Valor));

            lido.Anos.Add(12);
            lido.GetPerguntas()[0].Texto = "Reforço da manhã";
            Assert.True(QuestionarioService.CreateOrEdit(lido, AnoLetivo, "marta", "::1").Ok);
            var editado = QuestionarioService.GetAllQuestionarios(AnoLetivo).Value.Single();
            // Adding year 12 makes the title the comma-joined names of both years.
            Assert.Equal("Pré-escolar 4 anos, Pré-escolar 5 anos", editado.Titulo);
            Assert.Equal("Reforço da manhã", editado.GetPerguntas()[0].Texto);
            // No record has been saved in this test, so the renamed question has no answers.
            Assert.False(QuestionarioService.PerguntaTemRespostas(editado.ID, editado.GetPerguntas()[0].ID));

            Assert.True(QuestionarioService.Delete(editado.ID).Ok);
            Assert.Empty(QuestionarioService.GetAllQuestionarios(AnoLetivo).Value);
        }

        [Fact]
        public void Ano_ja_configurado_noutro_questionario_e_recusado()
        {
            Questionario(11);
            // The collection initializer adds to the model's own Anos list. Only year 11 is named
            // in the refusal because year 12 is still free.
            var resultado = QuestionarioService.CreateOrEdit(new RegistoDiarioQuestionario { Anos = { 11, 12 } }, AnoLetivo, "marta", "::1");
            Assert.False(resultado.Ok);
            Assert.Equal("Os seguintes anos já estão em uso: Pré-escolar 4 anos", resultado.Message);
        }

        [Fact]
        public void Questionario_com_respostas_nao_e_apagado()
        {
            var questionario = Questionario(11);
            RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1");
            // Saving a record fills in answers, so deletion is refused and the questionnaire is
            // still readable.
            Assert.Equal("Um ou mais itens já têm resposta", QuestionarioService.Delete(questionario.ID).Message);
            Assert.True(QuestionarioService.GetQuestionarioById(questionario.ID).Ok);
        }

        [Fact]
        public void Edicao_que_retira_um_ano_apaga_a_sua_configuracao()
        {
            var questionario = Questionario(11, 12);
            questionario.Anos.Remove(11);
            QuestionarioService.CreateOrEdit(questionario, AnoLetivo, "marta", "::1");
            // Creating a new questionnaire for year 11 only succeeds if the edit above released
            // that year.
            Assert.True(QuestionarioService.CreateOrEdit(new RegistoDiarioQuestionario { Anos = { 11 } }, AnoLetivo, "marta", "::1").Ok);
        }

        [Fact]
        public void Anos_oferecidos_dependem_do_pais()
        {
            // With the seeded country no years are offered; after switching to CaboVerde both
            // seeded years are.
            Assert.Empty(QuestionarioService.GetAnos().Value);
            Executa("UPDATE Escola SET Pais = 'CaboVerde'");
            Assert.Equal(new[] { "Pré-escolar 4 anos", "Pré-escolar 5 anos" }, QuestionarioService.GetAnos().Value.Select(x => x.Name));
        }
    }
}
