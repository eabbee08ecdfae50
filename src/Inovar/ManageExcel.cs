// The larger program's xlsx writer, on NPOI: one sheet per AddShet call, one row per cell array.
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace ManageExcel
{
    public class ExcelManager
    {
        public enum HorizontalAlignment { Left, Center }

        public class PrettyXLSX
        {
            /// <summary>
            /// One workbook per instance: each AddShet call adds a sheet to it, and AsByteArray
            /// writes every sheet added so far.
            /// </summary>
            private readonly XSSFWorkbook workbook = new XSSFWorkbook();

            public class Cell
            {
                /// <param name="colunas">Columns the cell spans.</param>
                /// <param name="corFundo">Indexed background colour; 64 (automatic) leaves no fill.</param>
                public Cell(string valor, int colunas, short corFundo, HorizontalAlignment alinhamento)
                {
                    Valor = valor;
                    Colunas = colunas;
                    CorFundo = corFundo;
                    Alinhamento = alinhamento;
                }

                public string Valor { get; }
                public int Colunas { get; }
                public short CorFundo { get; }
                public HorizontalAlignment Alinhamento { get; }
            }

            /// <summary>Adds a sheet whose columns are largura characters wide and whose first linhasCabecalho rows are bold.</summary>
            public void AddShet(List<Cell[]> linhas, string nome, int largura, int linhasCabecalho)
            {
                var sheet = workbook.CreateSheet(nome);
                for (int r = 0; r < linhas.Count; r++)
                {
                    // Row indices follow list positions, so the bold rows are the first
                    // linhasCabecalho arrays; a value of zero or below makes no row bold.
                    var row = sheet.CreateRow(r);
                    // Column where the next cell starts; it skips merged spans, so array positions
                    // and column indices can differ.
                    int c = 0;
                    foreach (var cell in linhas[r])
                    {
                        var style = workbook.CreateCellStyle();
                        style.Alignment = cell.Alinhamento == HorizontalAlignment.Center ? NPOI.SS.UserModel.HorizontalAlignment.Center : NPOI.SS.UserModel.HorizontalAlignment.Left;
                        // Automatic is index 64, so a cell with that colour keeps the default
                        // background; any other index becomes a solid fill.
                        if (cell.CorFundo != IndexedColors.Automatic.Index)
                        {
                            style.FillForegroundColor = cell.CorFundo;
                            style.FillPattern = FillPattern.SolidForeground;
                        }
                        if (r < linhasCabecalho)
                        {
                            var font = workbook.CreateFont();
                            font.IsBold = true;
                            style.SetFont(font);
                        }
                        var xlsCell = row.CreateCell(c);
                        xlsCell.SetCellValue(cell.Valor);
                        xlsCell.CellStyle = style;
                        // A span of n merges columns c to c + n − 1 of this row: with c = 2 and
                        // Colunas = 3 that is columns 2 to 4, with the text in column 2 only.
                        if (cell.Colunas > 1) sheet.AddMergedRegion(new CellRangeAddress(r, r, c, c + cell.Colunas - 1));
                        // Widths are in 1/256 of a character, so largura 20 gives 5120; a column
                        // gets this width only if some cell starts in it.
                        sheet.SetColumnWidth(c, largura * 256);
                        // Max keeps a span of 0 or below moving on one column, so the next cell
                        // lands in a new column.
                        c += System.Math.Max(1, cell.Colunas);
                    }
                }
            }

            public byte[] AsByteArray()
            {
                using (var stream = new MemoryStream())
                {
                    workbook.Write(stream);
                    return stream.ToArray();
                }
            }
        }
    }
}
