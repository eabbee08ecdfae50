/*
 * Static helpers that give the first and last day of a date's month, join the names of school
 * years into one comma-separated string, and split two versions of a list into added and removed
 * items; the diff result is held in the nested ListStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarServices.EnsinoBasico;

namespace galnevex.Services.RegistoDiario.Helpers
{
    public class Helper
    {
        public static Tuple<DateTime, DateTime> GetDatasInicioFimDoMes(DateTime date)
        {
            // Time of day is dropped, so both bounds fall at midnight and a check like value <=
            // dataFim misses times later on the last day.
            var dataInicio = new DateTime(date.Year, date.Month, 1);
            // The last day is found by moving to the first of the next month and stepping back one
            // day, so any day in February of a leap year gives the 1st and the 29th.
            var dataFim = dataInicio.AddMonths(1).AddDays(-1);

            return Tuple.Create(dataInicio, dataFim);
        }

        public static string GetDescricaoAnos(List<int> idsAnos)
        {
            if (idsAnos == null || !idsAnos.Any()) return "";

            var lstNomeAno = UtilService.HashNomeAnoEscolar(idsAnos);
            // Years with a blank Designacao are skipped, and the rest are sorted with the default
            // string comparison before joining.
            var lstDesignacao = lstNomeAno.Where(x => !string.IsNullOrWhiteSpace(x.Value.Designacao)).Select(x => x.Value.Designacao).OrderBy(designacao => designacao);

            return string.Join(", ", lstDesignacao);
        }

        public static ListStatus<T> GetListStatus<T>(List<T> itemsOld, List<T> itemsNew)
        {
            var result = new ListStatus<T>();

            // If either list is null, Adicionados and Removidos both stay null, so Adicionou and
            // Removeu return false.
            if(itemsOld == null || itemsNew == null) return result;
            
            // Except uses default equality and set semantics, so duplicates collapse: old [1,2,2]
            // and new [2,3] give added [3] and removed [1].
            result.SetAdicionados(itemsNew.Except(itemsOld).ToList());
            result.SetRemovidos(itemsOld.Except(itemsNew).ToList());

            return result;
        }

        public class ListStatus<T>
        {
            public List<T> Adicionados { get; set; }

            public List<T> Removidos { get; set; }

            public void SetAdicionados(List<T> items)
            {
                Adicionados = items;
            }

            public void SetRemovidos(List<T> items)
            {
                Removidos = items;
            }

            public bool Adicionou()
            {
                return Adicionados != null && Adicionados.Any();
            }

            public bool Removeu()
            {
                return Removidos != null && Removidos.Any();
            }
        }

    }
}
