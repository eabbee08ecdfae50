/*
 * Exercises posters on a saved daily record: a poster is built with chosen students and two
 * attachments, saved, read back, rendered to PDF, trimmed of one file and deleted. A second test
 * checks how students already placed on another poster of the same record are flagged. Each test
 * first creates a questionnaire for year 11 and a record for today, because the student list a
 * poster offers comes from that record. Invalid ids are checked separately for delete, print and
 * read.
 */
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using UglyToad.PdfPig;
using Xunit;

namespace RegistoDiario.Tests
{
    public class CartazTests : Escola
    {
        /// <summary>
        /// Starts from the student list GetAlunosCartaz offers for a new poster (id 0) on that
        /// record and marks only the given student ids as Selected. ToList is needed because
        /// ForEach is a List method. The two-line description lets the PDF test look for its second
        /// line.
        /// </summary>
        private static Cartaz NovoCartaz(int idRegisto, string titulo, params int[] alunosEscolhidos)
        {
            var cartaz = new Cartaz { Titulo = titulo, Descricao = "Vimos os animais.\nDepois lanchamos.", LinkTexto = "Fotos", LinkUrl = "https://example.org/fotos", IdRegistoDiario = idRegisto };
            cartaz.Alunos = RegistoDiarioCartazService.GetAlunosCartaz(0, idRegisto);
            cartaz.Alunos.Where(x => alunosEscolhidos.Contains(x.IdAluno)).ToList().ForEach(x => x.Selected = true);
            return cartaz;
        }

        [Fact]
        public void Cartaz_com_ficheiros_e_alunos_e_gravado_lido_impresso_e_apagado()
        {
            Questionario(11);
            var idRegisto = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            // Students 2 and 3 are chosen, so the read-back below expects exactly their two names
            // and a selected count of 2.
            var cartaz = NovoCartaz(idRegisto, "Visita a quinta", 2, 3);
            var texto = new byte[] { 1, 2, 3 };
            cartaz.Ficheiros.Add(new Anexo(0, 0, "vaca.png", false, TipoFicheiro.Imagem, 1) { Ficheiro = Png });
            cartaz.Ficheiros.Add(new Anexo(0, 0, "programa.txt", false, TipoFicheiro.Anexo, 2) { Ficheiro = texto });
            var id = RegistoDiarioCartazService.SaveCartaz(cartaz, "marta", "::1").Value;

            var lido = RegistoDiarioCartazService.GetCartaz(id);
            Assert.Equal(new[] { "vaca.png", "programa.txt" }, lido.Ficheiros.OrderBy(x => x.Ordem).Select(x => x.Nome));
            Assert.Equal(new[] { "Ana Silva", "Bruno Costa" }, lido.Alunos.Where(x => x.Selected).Select(x => x.Nome));
            Assert.Equal(2, ((CartazSimples)lido).Alunos.Count(x => x.Selected));
            // Indexes 0 and 1 are used directly here, so this relies on GetCartaz returning files
            // in Ordem order, as checked just above.
            Assert.Equal(Png, RegistoDiarioCartazService.GetFicheiroById(lido.Ficheiros[0].IdFicheiro).Value);
            Assert.Equal(texto, RegistoDiarioCartazService.GetFicheiroById(lido.Ficheiros[1].IdFicheiro).Value);
            Assert.Equal("Visita a quinta", RegistoDiarioCartazService.GetCartazesDoProfessor(Professor).Single().Titulo);

            using (var pdf = PdfDocument.Open(RegistoDiarioReportsService.GenerateEB225(id)))
            {
                var pagina = pdf.GetPage(1);
                Assert.Contains("Visita a quinta", pagina.Text);
                Assert.Contains("Depois lanchamos.", pagina.Text);
                Assert.Contains(Hoje.ToString("dd/MM/yyyy"), pagina.Text);
                // Only the image attachment is expected to be drawn; the text file adds no image.
                Assert.Single(pagina.GetImages());
            }

            // A file is removed by flagging it Deleted and saving the poster again. Its old
            // IdFicheiro is then looked up to confirm the stored bytes are gone and only one file
            // remains.
            lido.Ficheiros[1].Deleted = true;
            RegistoDiarioCartazService.SaveCartaz(lido, "marta", "::1");
            Assert.Equal("Ficheiro não encontrado", RegistoDiarioCartazService.GetFicheiroById(lido.Ficheiros[1].IdFicheiro).Message);
            Assert.Single(RegistoDiarioCartazService.GetCartaz(id).Ficheiros);

            Assert.True(RegistoDiarioCartazService.DeleteCartaz(id).Ok);
            Assert.Empty(RegistoDiarioCartazService.GetCartazes(idRegisto));
        }

        [Fact]
        public void Alunos_de_outro_cartaz_do_registo_sao_assinalados()
        {
            Questionario(11);
            var idRegisto = RegistoDiarioService.SaveRegistoDiario(Registo(Hoje), "marta", "::1").Value;
            var primeiro = RegistoDiarioCartazService.SaveCartaz(NovoCartaz(idRegisto, "Primeiro", 2), "marta", "::1").Value;
            var segundo = RegistoDiarioCartazService.SaveCartaz(NovoCartaz(idRegisto, "Segundo", 3), "marta", "::1").Value;

            // Asks for the second poster's list: the student on the first poster is flagged
            // AssociadoOutroCartaz, and only the second poster's own student comes back Selected.
            var alunos = RegistoDiarioCartazService.GetAlunosCartaz(segundo, idRegisto);
            Assert.Equal(new[] { "Ana Silva" }, alunos.Where(x => x.AssociadoOutroCartaz).Select(x => x.Nome));
            Assert.Equal(new[] { "Bruno Costa" }, alunos.Where(x => x.Selected).Select(x => x.Nome));
            Assert.Equal(new[] { "Primeiro:Ana Silva", "Segundo:Bruno Costa" }, RegistoDiarioCartazService.GetCartazes(idRegisto).Select(x => x.Titulo + ":" + x.Alunos.Single().Nome));
        }

        [Fact]
        public void Cartaz_invalido_nao_e_apagado_nem_impresso()
        {
            // Id 0 is refused before any lookup, while an id with no row gets a different message.
            // Printing an unknown id yields null, and reading it yields an empty poster with Id 0
            // rather than null.
            Assert.Equal("Cartaz inválido", RegistoDiarioCartazService.DeleteCartaz(0).Message);
            Assert.Equal("Não foi possível eliminar o cartaz", RegistoDiarioCartazService.DeleteCartaz(9).Message);
            Assert.Null(RegistoDiarioReportsService.GenerateEB225(9));
            Assert.Equal(0, RegistoDiarioCartazService.GetCartaz(9).Id);
        }
    }
}
