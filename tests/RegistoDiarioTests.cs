/*
 * Covers the daily record itself: saving, listing, reopening, Excel export and deletion, the
 * one-record-per-day rule, blank answers, and which students the grid includes. A student appears
 * only if a questionnaire is configured for their school year. That year is taken from age by
 * default and from the enrolment in Angola. The last test calls the required-descriptor check
 * directly on hand-built models.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using NPOI.XSSF.UserModel;
using Xunit;

namespace RegistoDiario.Tests
{
    public class RegistoDiarioTests : Escola
    {
        [Fact]
        public void Registo_e_gravado_listado_reaberto_exportado_e_apagado()
        {
            Questionario(11);
            var gravado = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1");
            Assert.Equal("Registo diário gravado com sucesso.", gravado.Message);

            // A record is listed under its date in dd/MM/yyyy format.
            Assert.Equal(Hoje.ToString("dd/MM/yyyy"), RegistoDiarioService.GetRegistosDiariosDaTurma(Turma).Single().Nome);

            var reaberto = RegistoDiarioService.GetRegistoDiario(gravado.Value, Turma);
            Assert.Equal(new[] { "Ana Silva", "Bruno Costa", "Carla Dias" }, reaberto.Alunos.Select(x => x.Nome));
            // Students come back sorted by name. The lunch values follow Registo's pick by student
            // id: ids 2, 3 and 1 give indexes 1, 2 and 0.
            Assert.Equal(new[] { "Comeu bem", "Comeu mal", "Comeu muito bem" }, reaberto.Alunos.Select(x => x.Avaliacoes.Single().Avaliacao));

            // On the Avaliações sheet, row 0 is the header with the descriptor in column 3. Rows 1
            // to 3 hold the student name in column 1 and the answer in column 3.
            var folha = new XSSFWorkbook(new MemoryStream(RegistoDiarioService.GetGridAsExcel(gravado.Value))).GetSheet("Avaliações");
            Assert.Equal("Almoço", folha.GetRow(0).GetCell(3).StringCellValue);
            Assert.Equal(new[] { "Ana Silva|Comeu bem", "Bruno Costa|Comeu mal", "Carla Dias|Comeu muito bem" },
                Enumerable.Range(1, 3).Select(r => folha.GetRow(r).GetCell(1).StringCellValue + "|" + folha.GetRow(r).GetCell(3).StringCellValue));

            Assert.True(RegistoDiarioService.DeleteRegistoDiario(gravado.Value).Ok);
            Assert.Empty(RegistoDiarioService.GetRegistosDiariosDaTurma(Turma));
            // After deletion, the one-argument GetRegistoDiario is expected to return null.
            Assert.Null(RegistoDiarioService.GetRegistoDiario(gravado.Value));
        }

        [Fact]
        public void Registo_invalido_ou_inexistente_nao_e_apagado()
        {
            Assert.Equal("Registo diário inválido", RegistoDiarioService.DeleteRegistoDiario(0).Message);
            // Id 0 is refused as invalid, while an id with no row reaches the delete and gets a
            // different message.
            Assert.Equal("Não foi possível eliminar o registo diário.", RegistoDiarioService.DeleteRegistoDiario(42).Message);
        }

        [Fact]
        public void Segundo_registo_no_mesmo_dia_e_recusado_mas_o_proprio_pode_ser_regravado()
        {
            Questionario(11);
            var primeiro = Registo(Hoje);
            // Keeping the new Id on the model makes the later save an update of the same record,
            // which the same-date check lets through.
            primeiro.Id = RegistoDiarioService.SaveRegistoDiario(primeiro, "marta", "::1").Value;
            Assert.Equal("Já existe uma registo diário configurado para a data selecionada.", RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Message);
            Assert.True(RegistoDiarioService.SaveRegistoDiario(primeiro, "marta", "::1").Ok);
            Assert.True(RegistoDiarioService.SaveRegistoDiario(Registo(Hoje.AddDays(-1)), "marta", "::1").Ok);
        }

        [Fact]
        public void Avaliacao_guardada_e_devolvida_em_branco_e_apagada()
        {
            Questionario(11);
            var id = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            var registo = RegistoDiarioService.GetRegistoDiario(id, Turma);
            // A whitespace-only answer is treated as empty: the first student's only evaluation is
            // removed, leaving counts of 0, 1 and 1.
            registo.Alunos[0].Avaliacoes[0].Avaliacao = " ";
            RegistoDiarioService.SaveRegistoDiario(registo, "marta", "::1");
            Assert.Equal(new[] { 0, 1, 1 }, RegistoDiarioService.GetRegistoDiario(id, Turma).Alunos.Select(x => x.Avaliacoes.Count));
        }

        [Fact]
        public void Alunos_sem_configuracao_para_o_ano_da_idade_ficam_fora_da_grelha()
        {
            // Only year 12 is configured while every seeded student is 4, so all three are left
            // out and counted as without configuration.
            Questionario(12);
            var registo = RegistoDiarioService.GetRegistoDiario(0, Turma);
            Assert.Empty(registo.Alunos);
            Assert.Equal(3, registo.TotalAlunosSemConfiguracao);
            Assert.Empty(RegistoDiarioService.GetConfiguracaoByTurma(Turma));
        }

        [Fact]
        public void Situacao_de_matricula_nao_matriculado_aparece_na_grelha()
        {
            Questionario(11);
            Executa("UPDATE Matricula SET Fk_SituacaoDaMatricula = 2 WHERE PK_Matricula = 13");
            var id = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            // 1 / 6 is one answered descriptor out of the six default questions. The enrolment in
            // situation 2 shows its code TR instead.
            Assert.Equal(new[] { "1 / 6", "TR", "1 / 6" }, RegistoDiarioService.GetRegistoDiario(id).Alunos.Select(x => x.GetAvaliacao()));
            Assert.Equal("Pré-escolar 4 anos", RegistoDiarioService.GetConfiguracaoByTurma(Turma).Single().Name);
        }

        [Fact]
        public void Em_Angola_conta_o_ano_da_matricula_e_nao_o_da_idade()
        {
            Questionario(11);
            // Students become 5 by birth date, which by age would need year 12. All three still
            // stay in, because Angola uses the enrolment's year 11.
            Executa("UPDATE Escola SET Pais = 'Angola'; UPDATE Aluno SET DataNascimento = @nascimento", new { nascimento = new System.DateTime(AnoLetivo - 5, 1, 1) });
            var registo = RegistoDiarioService.GetRegistoDiario(0, Turma);
            Assert.Equal(3, registo.Alunos.Count);
            Assert.Equal(0, registo.TotalAlunosSemConfiguracao);

            // Moving enrolment 13 to year 12 drops its student from the grid and counts it as
            // without configuration.
            Executa("UPDATE Matricula SET Fk_Ano = 12 WHERE PK_Matricula = 13");
            registo = RegistoDiarioService.GetRegistoDiario(0, Turma);
            Assert.Equal(new[] { "Ana Silva", "Carla Dias" }, registo.Alunos.Select(x => x.Nome));
            Assert.Equal(1, registo.TotalAlunosSemConfiguracao);
        }

        [Fact]
        public void Descritores_obrigatorios_por_preencher_sao_os_que_faltam()
        {
            var descritores = new[] { "d1", "d2", "d3" }.Select(x => new RegistoDiarioDescritorModel { Id = x, RespostaObrigatoria = x != "d3" }).ToList();
            var aluno = new AlunoAvaliacaoModel();
            aluno.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel { IdDescritor = "d1", Descritor = "Almoço", Avaliacao = "Comeu bem" });
            // d1 is answered and d3 is optional, so only d2 is reported.
            Assert.Equal(new[] { "d2" }, RegistoDiarioService.GetDescritoresObrigatoriosPorPreencher(new List<AlunoAvaliacaoModel> { aluno }, descritores));
        }
    }
}
