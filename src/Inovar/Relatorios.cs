// The larger program's EB225 report: a poster with its title, date, text, link and images,
// laid out as a report and rendered to PDF.
using System;
using System.Collections.Generic;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace Relatorios.Alunos.EB225
{
    public class Relatorio
    {
        public class Dados
        {
            public string Titulo { get; set; }
            public string Descricao { get; set; }
            public string LinkTexto { get; set; }
            public string LinkUrl { get; set; }
            public DateTime Data { get; set; }
            public List<byte[]> Images { get; set; } = new List<byte[]>();
        }

        /// <summary>
        /// Read only when Export runs, so changes made to this object after construction still show
        /// in the report.
        /// </summary>
        private readonly Dados dados;

        public Relatorio(Dados dados)
        {
            this.dados = dados;
        }

        public byte[] Export(DownloadContentType tipo)
        {
            // Items go in a fixed order: title, date, description, the link when there is one,
            // then one picture per image in list order.
            var report = new Report();
            report.Items.Add(new TextBox { Value = dados.Titulo, FontSize = 18 });
            report.Items.Add(new TextBox { Value = dados.Data.To_ddmmyyyy_ZeroPadded() });
            // Descricao goes into an HtmlTextBox, so it is handed on as HTML, not plain text.
            report.Items.Add(new HtmlTextBox { Value = dados.Descricao });
            if (!string.IsNullOrEmpty(dados.LinkUrl))
            {
                report.Items.Add(new TextBox { Value = $"{dados.LinkTexto}: {dados.LinkUrl}" });
            }
            foreach (var image in dados.Images)
            {
                report.Items.Add(new PictureBox { Value = image });
            }

            // The enum member's name is the format name passed to the renderer; no device settings
            // are given, and only the rendered bytes are returned.
            return new ReportProcessor().RenderReport(tipo.ToString(), new InstanceReportSource { ReportDocument = report }, null).DocumentBytes;
        }
    }
}
