/*
 * Produces the EB225 PDF for one cartaz. It reads the cartaz title, description, link and its
 * registo diário date in one joined query, then loads each image attachment in display order. The
 * description's line breaks are turned into HTML breaks before the data is handed to the report
 * and exported as PDF.
 */
using InovarServices;
using Relatorios.Alunos.EB225;
using ServiceStack.OrmLite;
using System;
using System.Linq;
using Telerik.Reporting;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioReportsService
    {
        public static byte[] GenerateEB225(int idCartaz)
        {
            // A zero id returns null without opening a connection; a cartaz that does not exist
            // also returns null below.
            if (idCartaz == 0)
                return null;

            using (var db = InovarDal.AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                var sql = @"
                    SELECT RegistoDiarioCartaz.Titulo, RegistoDiarioCartaz.Descricao, 
                           RegistoDiarioCartaz.LinkTexto, RegistoDiarioCartaz.LinkUrl,
                           RegistoDiario.Data
                    FROM RegistoDiarioCartaz
                    INNER JOIN RegistoDiario ON RegistoDiarioCartaz.IdRegistoDiario = RegistoDiario.Id
                    WHERE RegistoDiarioCartaz.Id = @IdCartaz
                ";

                // Only the first row is used; the join yields no row when the cartaz or its
                // registo diário is missing.
                var dados = db.SqlList<Relatorios.Alunos.EB225.Relatorio.Dados>(sql, new { IdCartaz = idCartaz }).FirstOrDefault();
                if (dados == null)
                    return null;

                var tipoImagem = (int)Models.TipoFicheiro.Imagem;
                // Only files of the image type are selected, ordered by Ordem, so the report shows
                // them in the cartaz's display order.
                var anexosQuery = db.CreateExpression<InovarDal.AlunosOrmModel.RegistoDiarioCartazFicheiros>()
                    .Select(x => x.IdFicheiro)
                    .Where(x => x.IdCartaz == idCartaz && x.Tipo == tipoImagem)
                    .OrderBy(x => x.Ordem);

                var idsFicheiros = db.SqlList<int>(anexosQuery.ToSelectStatement());
                if (idsFicheiros != null && idsFicheiros.Any())
                {
                    foreach (var idFicheiro in idsFicheiros)
                    {
                        // Each image is fetched separately through the repository, and its Value
                        // is added in query order.
                        var ficheiro = Repositories.RegistoDiarioRepository.GetFileById(idFicheiro);
                        if (ficheiro != null)
                            dados.Images.Add(ficheiro.Value);
                    }
                }

                if (!string.IsNullOrEmpty(dados.Descricao))
                {
                    // Environment.NewLine is replaced before "\n" so that on Windows "a\r\nb\nc"
                    // becomes "a<br>b<br>c" with no stray carriage return left behind.
                    dados.Descricao = dados.Descricao
                        .Replace(Environment.NewLine, "<br>")
                        .Replace("\n", "<br>");
                }

                var report = new Relatorio(dados);

                return report.Export(InovarMais.Core.Shared.DownloadContentType.Pdf);
            }
        }
    }
}
