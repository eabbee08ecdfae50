/*
 * Renders one poster as a PDF. One joined query reads the poster's text fields and its log's date.
 * The poster's image files are then added in their stored order, and line breaks in the
 * description become HTML breaks. The result is exported through Relatorio. Returns null for id 0
 * or for a poster that is not found.
 */
using InovarServices;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;
using Relatorios.Alunos.EB225;
using System;
using System.Linq;
using InovarDal;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioReportsService
    {

        public static byte[] GenerateEB225( int idCartaz)
        {
            if (idCartaz == 0)
            {
                return null;
            }

            using (var dbConnection = AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                string sql = @"
                    SELECT RegistoDiarioCartaz.Titulo, RegistoDiarioCartaz.Descricao, 
                           RegistoDiarioCartaz.LinkTexto, RegistoDiarioCartaz.LinkUrl,
                           RegistoDiario.Data
                    FROM RegistoDiarioCartaz
                    INNER JOIN RegistoDiario ON RegistoDiarioCartaz.IdRegistoDiario = RegistoDiario.Id
                    WHERE RegistoDiarioCartaz.Id = @IdCartaz
                ";
                // The anonymous object's idCartaz property binds @IdCartaz, and FirstOrDefault
                // yields null when no row matches.
                var dados = dbConnection.SqlList<Relatorio.Dados>(sql, new { idCartaz }).FirstOrDefault();

                if (dados == null)
                {
                    return null;
                }

                int tipoImagem = (int)Models.TipoFicheiro.Imagem;

                // Only files whose Tipo equals tipoImagem are taken, sorted by Ordem, so the
                // images appear in the report in stored order.
                var sqlExpression =
                    dbConnection.CreateExpression<InovarDal.AlunosOrmModel.RegistoDiarioCartazFicheiros>().Select(x => x.IdFicheiro)
                    .Where(x => x.IdCartaz == idCartaz && x.Tipo == tipoImagem).OrderBy(x => x.Ordem);

                    var idsFicheirosImagens = dbConnection.SqlList<int>(sqlExpression.ToSelectStatement());

                if (idsFicheirosImagens != null && idsFicheirosImagens.Any())
                
                foreach (var idFicheiro in idsFicheirosImagens)
                {
                    // A null file result is skipped; otherwise its bytes are appended to Images.
                    var resultFicheiro = Repositories.RegistoDiarioRepository.GetFileById(idFicheiro);

                    if (resultFicheiro != null)
                    {
                        dados.Images.Add(resultFicheiro.Value);
                    }
                }

                if (!string.IsNullOrEmpty(dados.Descricao))
                {
                    // "\r\n" is replaced before "\n", so no stray "\r" is left: "a\r\nb\nc"
                    // becomes "a<br>b<br>c".
                    dados.Descricao = dados.Descricao.Replace(Environment.NewLine, "<br>").Replace("\n", "<br>");
                }

                 return new Relatorio(dados).Export(DownloadContentType.PDF);
            }
        }

    }
}
