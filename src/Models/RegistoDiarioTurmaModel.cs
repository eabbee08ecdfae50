/*
 * Summary of a class's daily records for listing: each entry holds its record id, date, name,
 * published flag and the posters attached to it, and each poster carries its own published flag
 * and the id of its record.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Services.RegistoDiario.Models
{
    public class RegistoDiarioTurmaModel
    {
        public int IdRegistoDiario { get; set; }

        public DateTime Data { get; set; }

        public string Nome { get; set; }

        public List<RegistoDiarioTurmaCartazModel> Cartazes { get; set; }

        public bool Publicado { get; set; }

        public RegistoDiarioTurmaModel()
        {
            Cartazes = new List<RegistoDiarioTurmaCartazModel>();
        }
    }

    public class RegistoDiarioTurmaCartazModel
    {
        public int Id { get; set; }

        public int IdRegistoDiario { get; set; }

        public bool Publicado { get; set; }
    }
}
