/*
 * Reads published daily records (RegistoDiario) for a class or an enrollment and builds the
 * read-only view of one record. The listing methods return RegistoDiarioPublicado items whose
 * dates are marked as UTC. Get assembles a single record from separate repository calls: the
 * reaction, the evaluations, the student's poster with its files, and a chart for the record's
 * month. GetGrafico counts that month's evaluations by value and descriptor. No state is shared
 * between calls, and each query opens and disposes its own connection.
 */
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Helpers;
using InovarServices.GLOBAL_;
using InovarMais.Core.Extensions;
using InovarDal.QuestionariosCommonObjects;
using InovarDal.AlunosOrmModel;
using static InovarDal.AlunosDataConnection;
using InovarDal.DALENSINOBASICO;
using galnevex.Services.Responses;
using galnevex.Services.RegistoDiario.Repositories;

namespace galnevex.Services.RegistoDiario.Services
{
    public class RegistoDiarioConsultaService
    {
        /// <summary>
        /// The cutoff date is set only when the enrollment's situation is not one of the enrolled
        /// situations and has a date, so records from that date on are hidden; otherwise it stays
        /// null and there is no cutoff.
        /// </summary>
        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicadosByIdMatricula(int idMatricula)
        {
            var matricula = new Matricula(idMatricula);
            var situacoesMatriculado = new UtilService().GetSituacoesMatriculado();

            var dataTransito = default(DateTime?);
            if (!situacoesMatriculado.Contains(matricula.Fk_SituacaoDaMatricula) && matricula.DataSituacaoDaMatriculaHasValue)
            {
                dataTransito = matricula.DataSituacaoDaMatricula;
            }

            return GetRegistosDiariosPublicados(idMatricula, matricula.Fk_Aluno, matricula.Fk_Turma, dataTransito);
        }

        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicados(int idMatricula, int idAluno, int idTurma, DateTime? data)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // The union combines two sets. The first is the class's published records with at
                // least one non-empty evaluation for this enrollment. The second is records with a
                // published poster that either has no target students (the left join yields a null
                // IdAluno) or targets this student. Both halves keep only dates strictly before
                // @data when it is given. Rows come back in no set order.
                var sql = @"select Id, Data from RegistoDiario
                           where id in(
                           select distinct r.Id from RegistoDiario r
                           inner join RegistoDiarioAvaliacao av on r.Id = IdRegistoDiario
                           where r.Publicado = 1 and IdTurma = @idTurma and IdMatricula = @idMatricula and  IsNUll(av.Avaliacao,'') <> ''
                           and (@data is null or r.Data < @data)
                           union
                           select r.Id from RegistoDiario r
                           join registodiariocartaz c on c.IdRegistoDiario = r.Id
                           left join registodiariocartazalunos on idcartaz= c.id
                           where r.IdTurma = @idTurma and c.Publicado= 1 and (IdAluno is null OR idAluno = @idAluno)
                           and (@data is null or r.Data < @data)
                           group by r.Id
                           )";

                // Only Id and Data are selected, so the other columns of the mapped model keep
                // their defaults.
                var registosDiarios = db.Query<InovarDal.AlunosOrmModel.RegistoDiario>(sql, new { idTurma, idMatricula, idAluno, data });

                // SpecifyKind does not shift the time; it only labels the stored value as UTC. The
                // reaction is not loaded in listings, so IdReacao is always null here.
                return registosDiarios.Select(x => new RegistoDiarioPublicado()
                {
                    Id = x.Id,
                    Data = DateTime.SpecifyKind(x.Data, DateTimeKind.Utc),
                    IdReacao = null
                }).ToList();
            }
        }

        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicadosByIdTurma(int idTurma)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // Unlike the enrollment query, this lists every published record of the class,
                // with no evaluation or poster condition. The newest-first order is applied in
                // memory after the select.
                return db.SelectParam<InovarDal.AlunosOrmModel.RegistoDiario>(x => x.Publicado && x.IdTurma == idTurma).OrderByDescending(x => x.Data).Select(x => new RegistoDiarioPublicado()
                {
                    Id = x.Id,
                    Data = DateTime.SpecifyKind(x.Data, DateTimeKind.Utc),
                    IdReacao = null
                }).ToList();
            }
        }

        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicadosByMes(int idTurma, int mes, int ano, int idMatricula)
        {
            var registosDiariosPublicados = RegistoDiarioRepository.GetRegistosDiariosPublicadosDaTurmaByMes(idTurma, mes, ano, idMatricula);
            // The repository's list is modified in place and then returned as is.
            registosDiariosPublicados.ForEach(x => x.Data = DateTime.SpecifyKind(x.Data, DateTimeKind.Utc));

            return registosDiariosPublicados;
        }

        /// <summary>
        /// The reaction is loaded whether or not the record is published. The evaluations are
        /// loaded only for a published record. The poster is looked up whatever the record's flag,
        /// because it has its own Publicado column. A missing record is the only error result.
        /// </summary>
        public static Result<RegistoDiarioConsulta> Get(int idRegistoDiario, int idMatricula, int idAluno)
        {
            var consulta = new RegistoDiarioConsulta();

            var registoDiario = RegistoDiarioRepository.GetRegistoDiarioById(idRegistoDiario);
            if (registoDiario == null)
            {
                return Result<RegistoDiarioConsulta>.FromError("Registo diário inválido");
            }

            consulta.Id = registoDiario.Id;
            consulta.Data = DateTime.SpecifyKind(registoDiario.Data, DateTimeKind.Utc);

            consulta.IdMatricula = idMatricula;
            var reacao = RegistoDiarioRepository.GetReacao(idRegistoDiario, idMatricula);
            if (reacao != null)
            {
                consulta.IdReacao = reacao.IdReacao;
                consulta.Comentario = reacao.Comentario;
            }

            if (registoDiario.Publicado)
            {
                var avaliacoes = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario, idMatricula);
                if (avaliacoes != null && avaliacoes.Any())
                {
                    // The descriptor types are read from the configuration of the first evaluation
                    // and applied to all of them. When an Id repeats, the first entry's Tipo is
                    // used.
                    var descritores = RegistoDiarioService.GetDescritores(avaliacoes.First().IdConfiguracao).GroupBy(x => x.Id).ToDictionary(k => k.Key, v => v.First().Tipo);

                    consulta.Descritores = avaliacoes.Select(x => new RegistoDiarioDescritorConsulta
                    {
                        Nome = x.Descritor,
                        Avaliacao = x.Avaliacao,
                        IsTexto = descritores.ContainsKey(x.IdDescritor) && descritores[x.IdDescritor] == QTipoDeResposta.TAREGS
                    }).ToList();
                }
            }

            var cartaz = GetCartazAluno(registoDiario.Id, idAluno);
            if (cartaz != null)
            {
                consulta.Cartaz = new RegistoDiarioCartazConsulta
                {
                    Id = cartaz.Id,
                    Titulo = cartaz.Titulo,
                    Descricao = cartaz.Descricao,
                    NomeUrl = cartaz.LinkTexto,
                    Url = cartaz.LinkUrl
                };

                var ficheiros = RegistoDiarioRepository.GetFicheirosCartaz(cartaz.Id);
                if (ficheiros != null && ficheiros.Any())
                {
                    // The stored Tipo integer is cast straight to the TipoFicheiro enum.
                    consulta.Cartaz.Ficheiros = ficheiros.Select(x => new Anexo(x.Id, x.IdFicheiro, x.NomeFicheiro, false, (TipoFicheiro)x.Tipo, x.Ordem)).ToList();
                }
            }

            consulta.Grafico = GetGrafico(idMatricula, registoDiario.Data);

            return Result<RegistoDiarioConsulta>.FromOk(consulta);
        }

        public static GraficoDadosConsulta GetDadosGraficoByMes(int idMatricula, int mes, int ano)
        {
            // The chart month is the first day of that month. The DateTime constructor throws if
            // mes is outside 1 to 12.
            return GetGrafico(idMatricula, new DateTime(ano, mes, 1));
        }

        private static GraficoDadosConsulta GetGrafico(int idMatricula, DateTime data)
        {
            var grafico = new GraficoDadosConsulta
            {
                Titulo = $"{data.MonthPortuguese()} {data.Year}"
            };

            // Item1 and Item2 are the start and end of data's month, as returned by the helper.
            var dataLimite = Helper.GetDatasInicioFimDoMes(data);
            var avaliacoes = RegistoDiarioRepository.GetAvaliacoesDoAlunoEntreDatas(idMatricula, dataLimite.Item1, dataLimite.Item2);

            if (avaliacoes == null || !avaliacoes.Any())
            {
                // With no evaluations, the chart still has its title but no series are added.
                return grafico;
            }

            var descritores = RegistoDiarioService.GetDescritores(avaliacoes.First().IdConfiguracao).GroupBy(x => x.Id).ToDictionary(k => k.Key, v => v.First().Tipo);

            // Text descriptors (TAREGS) are skipped; descriptors with an unknown Id are kept. For
            // example, "Bom" given three times for descriptor A and once for B, plus "Mau" twice
            // for A, gives the series (Bom, A, 3), (Bom, B, 1) and (Mau, A, 2).
            var valores = avaliacoes.GroupBy(x => x.Avaliacao);
            foreach (var valor in valores)
            {
                var descritoresDoValor = valor.GroupBy(x => x.IdDescritor);
                foreach (var descritor in descritoresDoValor)
                {
                    if (!descritores.ContainsKey(descritor.Key) || descritores[descritor.Key] != QTipoDeResposta.TAREGS)
                    {
                        grafico.Series.Add(new GraficoItemConsulta
                        {
                            Serie = valor.Key,
                            Nome = descritor.First().Descritor,
                            Valor = descritor.Count()
                        });
                    }
                }
            }

            return grafico;
        }

        public static Result<int> SaveReacao(int idRegistoDiario, int idMatricula, int? idReacao, string comentario, string user, string ip)
        {
            // Passes straight through to the repository, which returns its own result.
            return RegistoDiarioRepository.SaveReacao(idRegistoDiario, idMatricula, idReacao, comentario, user, ip);
        }

        public static RegistoDiarioCartaz GetCartazAluno(int idRegistoDiario, int idAluno)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // Returns at most one published poster for the record. An untargeted poster joins
                // no student rows, so IdCartaz is null and sorts as 0. A poster targeted at this
                // student has a positive IdCartaz, so it sorts first and wins. A poster targeted
                // only at other students is filtered out, because all its joined IdAluno values
                // differ from @idAluno.
                var sql = @"select TOP(1) c.* from registodiariocartaz c
                           left join registodiariocartazalunos on idcartaz= c.id
                           where c.Publicado= 1 AND idregistodiario = @idRegistoDiario And (IdAluno is null OR idAluno = @idAluno)
                           order by IsNull(IdCartaz,0) desc";

                return db.Query<RegistoDiarioCartaz>(sql, new { idRegistoDiario, idAluno }).FirstOrDefault();
            }
        }


        private class CartazAlunoHelper
        {
            public int Id { get; set; }
            public int? IdAluno { get; set; }
        }
    }
}
