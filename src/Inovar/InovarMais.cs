// Shared extensions and enums of the larger program that this library uses.
using System;
using System.Globalization;

namespace InovarMais.Core.Extensions
{
    public static class Dates
    {
        private static readonly string[] meses = { "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho", "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro" };

        /// <summary>The date as dd/MM/yyyy, e.g. 05/03/2026.</summary>
        public static string To_ddmmyyyy_ZeroPadded(this DateTime data)
        {
            return data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string MonthPortuguese(this DateTime data)
        {
            return meses[data.Month - 1];
        }
    }
}

namespace InovarMais.Core.Shared
{
    public enum AppItem
    {
        Academica,
        EnsinoBasico
    }

    public enum DownloadContentType
    {
        PDF
    }
}
