/*
 * Builds the daily-record data a class screen needs. It lists a class's records, works out which
 * configuration (questionnaire) applies to each student from the student's year, and assembles
 * per-student evaluation models with their descriptors. It also finds mandatory descriptors left
 * unanswered and exports a record's grid as an Excel byte array. Data comes from
 * RegistoDiarioRepository and the class and student services. Configuration rows pair a year with
 * a configuration id, and each configuration's active questions become the descriptors shown as
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;

using InovarServices;
using InovarServices.API.Alunos;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.PCD;

using InovarDal;
using InovarDal.AlunosOrmModel;
using InovarDal.DALENSINOBASICO;
using InovarDal.DALIDENT;

using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.RegistoDiario.Helpers;

using galnevex.Services.Responses;
using galnevex.Services.Models;

using ManageExcel;


namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioService
    {

        #region PUBLIC STATIC METHODS

        /// <summary>
        /// Each record's Nome is overwritten with its zero-padded day-month-year date. " (com
        /// cartaz)" is appended only when the Cartazes list is non-null and non-empty, so the
        /// suffix marks records that have at least one poster.
        /// </summary>
        public static List<RegistoDiarioTurmaModel> GetRegistosDiariosDaTurma(int idTurma)
        {
            var list = RegistoDiarioRepository.GetRegistosDiariosDaTurma(idTurma);

            foreach (var item in list)
            {
                item.Nome = item.Data.To_ddmmyyyy_ZeroPadded();
                if (item.Cartazes != null && item.Cartazes.Any())
                {
                    item.Nome += " (com cartaz)";
                }
            }

            return list;
        }

        /// <summary>
        /// Returns one named item per configuration covering the years of the class's students. A
        /// class with no students yields an empty list without querying configurations.
        /// </summary>
        public static List<NamedItem<string>> GetConfiguracaoByTurma(int idTurma)
        {
            //descobrir anos que a turma abrange
            var idAnoLectivo = TurmaService.GetAnoLectivoTurma(idTurma);
            // Students are loaded without the age-based year, so the year is derived just below
            // from each birth date and the class's school year.
            var alunos = GetAlunosDaTurma(idTurma);

            if (alunos == null || !alunos.Any()) return new List<NamedItem<string>>();
            var identAlunos = InovarServices.EnsinoBasico.UtilService.DaIdentAlunos(alunos.Select(x => x.PK_Aluno));

            var idsAnos = new List<int>();
            IdentAluno ia;
            foreach (var matricula in alunos)
            {
                ia = identAlunos[matricula.PK_Aluno];
                idsAnos.Add(MatriculaService.GetIdAnoPelaIdade(ia.Nascimento, idAnoLectivo));
            }

            // Distinct collapses repeated years before the lookup, for example student years [1,
            // 1, 2] become [1, 2].
            return GetConfiguracaoByAnos(idsAnos.Distinct().ToList());

        }

        /// <summary>
        /// Builds the editable model for a record. With an id of zero or less the model starts as a
        /// new record dated today for the given class. A positive id copies the stored header
        /// fields instead. Descritores gets every descriptor of every configuration matching the
        /// students' years.
        /// </summary>
        public static RegistoDiarioModel GetRegistoDiario(int idRegistoDiario, int idTurma)
        {
            var registoDiario = new RegistoDiarioModel { Data = DateTime.Now.Date, IdTurma = idTurma };

            if (idRegistoDiario > 0)
            {
                var rDiario = RegistoDiarioRepository.GetRegistoDiarioByIdOrNew(idRegistoDiario);

                registoDiario.Id = rDiario.Id;
                registoDiario.Data = rDiario.Data;
                registoDiario.IdProfessor = rDiario.IdProfessor;
                registoDiario.IdTurma = rDiario.IdTurma;
                registoDiario.AnoLetivo = rDiario.AnoLetivo;
                registoDiario.Publicado = rDiario.Publicado;
            }

            var usaProcesso = UsaProcesso();
            var alunos = GetAlunosDaTurma(idTurma, true);
            // A lookup returns an empty sequence for a missing key, so students with no stored
            // evaluations simply get none in the loop below.
            var avaliacoesLookup = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario).ToLookup(x => x.IdMatricula);
            var idsAnos = alunos.Select(x => x.IdAnoAlunoPelaIdade).Distinct().ToList();
            var configs = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos);

            // If a year appears in more than one configuration row, only the first row's
            // configuration id is kept for that year.
            var configDictionary = configs.GroupBy(x => x.IdAno).ToDictionary(x => x.Key, y => y.First().IdConfiguracao);
            registoDiario.Descritores = GetDescritores(configs);

            var situacoesMatriculado = (new InovarServices.GLOBAL_.UtilService()).GetSituacoesMatriculado();
            var totalAlunosSemConfiguracao = 0;
            foreach (var aluno in alunos)
            {
                // Students whose age-based year has no configuration are left out of Alunos
                // entirely and only counted in TotalAlunosSemConfiguracao.
                if (!configDictionary.ContainsKey(aluno.IdAnoAlunoPelaIdade))
                {
                    ++totalAlunosSemConfiguracao;
                    continue;
                }

                // The school setting from UsaProcesso decides whether the shown number is the
                // process number or the class order.
                var alunoRegistoDiario = new AlunoAvaliacaoModel
                {
                    IdMatricula = aluno.FK_Matricula,
                    IdAluno = aluno.PK_Aluno,
                    Nome = aluno.NomeAluno,
                    Numero = usaProcesso ? aluno.Processo : aluno.Ordem,
                    IdConfiguracao = configDictionary[aluno.IdAnoAlunoPelaIdade]
                };
                // SituacaoMatricula is filled only for students whose situation is not one of the
                // enrolled situations. Normally enrolled students keep the default value.
                if (!situacoesMatriculado.Contains(aluno.FK_Situacao))
                {
                    alunoRegistoDiario.SituacaoMatricula = aluno.AbreviaturaSituacao;
                }
                registoDiario.Alunos.Add(alunoRegistoDiario);

                foreach (var avaliacao in avaliacoesLookup[aluno.FK_Matricula])
                {
                    alunoRegistoDiario.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel
                    {
                        Id = avaliacao.Id,
                        IdDescritor = avaliacao.IdDescritor,
                        Descritor = avaliacao.Descritor,
                        Avaliacao = avaliacao.Avaliacao
                    });
                }

            }

            registoDiario.TotalAlunosSemConfiguracao = totalAlunosSemConfiguracao;
            return registoDiario;
        }

        /// <summary>
        /// Builds the read-only model used for export and returns null when the record does not
        /// exist. Unlike the overload above, every student is kept. Descritores holds only
        /// descriptors that some student actually answered, deduplicated by name and then ordered
        /// by Ordem.
        /// </summary>
        public static RegistoDiarioModel GetRegistoDiario(int idRegistoDiario)
        {
            var registoDiario = RegistoDiarioRepository.GetRegistoDiarioById(idRegistoDiario);
            if (registoDiario == null) return null;

            var model = new RegistoDiarioModel();

            model.Id = registoDiario.Id;
            model.Data = registoDiario.Data;
            model.IdProfessor = registoDiario.IdProfessor;
            model.IdTurma = registoDiario.IdTurma;
            model.AnoLetivo = registoDiario.AnoLetivo;
            model.Publicado = registoDiario.Publicado;

            var usaProcesso = UsaProcesso();

            var alunos = GetAlunosDaTurma(registoDiario.IdTurma, true);
            // With no students the model carries only the header fields and an untouched
            // Descritores.
            if (!alunos.Any()) return model;

            TurmaService.GetAnoLectivoTurma(registoDiario.IdTurma);
            var avaliacoesLookup = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario).ToLookup(x => x.IdMatricula);

            var descritorByAno = GetDescritoresByAno(alunos.Select(x => x.IdAnoAlunoPelaIdade).Distinct().ToList());
            var situacoesMatriculado = (new InovarServices.GLOBAL_.UtilService()).GetSituacoesMatriculado();

            List<RegistoDiarioDescritorModel> descritores;

            foreach (var aluno in alunos)
            {
                // A student whose year has no configuration gets an empty descriptor list, so
                // TotalDescritores is 0 and their answers cannot add columns.
                descritores = descritorByAno.ContainsKey(aluno.IdAnoAlunoPelaIdade) ?
                       descritorByAno[aluno.IdAnoAlunoPelaIdade] : new List<RegistoDiarioDescritorModel>();

                var alunoRegistoDiario = new AlunoAvaliacaoModel
                {
                    IdMatricula = aluno.FK_Matricula,
                    IdAluno = aluno.PK_Aluno,
                    Nome = aluno.NomeAluno,
                    Numero = usaProcesso ? aluno.Processo : aluno.Ordem,
                    TotalDescritores = descritores.Count
                };
                if (!situacoesMatriculado.Contains(aluno.FK_Situacao))
                {
                    alunoRegistoDiario.SituacaoMatricula = aluno.AbreviaturaSituacao;
                }

                model.Alunos.Add(alunoRegistoDiario);

                alunoRegistoDiario.Avaliacoes = new List<RegistoDiarioAvaliacaoModel>();
                var descritoresLookup = descritores.ToLookup(x => x.Id);
                foreach (var avaliacao in avaliacoesLookup[aluno.FK_Matricula])
                {
                    alunoRegistoDiario.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel
                    {
                        Id = avaliacao.Id,
                        IdDescritor = avaliacao.IdDescritor,
                        Descritor = avaliacao.Descritor,
                        Avaliacao = avaliacao.Avaliacao
                    });

                    // Deduplication is by descriptor text, not id. If "Participação" exists in two
                    // configurations, only the first one met is added, and both configurations'
                    // answers later share that one column.
                    if (!model.Descritores.Any(x => x.Nome == avaliacao.Descritor))
                    {
                        // The answer's descriptor is searched only among the descriptors of this
                        // student's year. An answer to a question outside that configuration adds
                        // no column.
                        var descritor = descritoresLookup[avaliacao.IdDescritor].FirstOrDefault();
                        if (descritor != null)
                        {
                            model.Descritores.Add(descritor);
                        }
                    }
                }

            }

            if (model.Descritores != null && model.Descritores.Any())
            {
                // OrderBy is stable, so descriptors with equal Ordem keep the order in which they
                // were first answered.
                model.Descritores = model.Descritores.OrderBy(x => x.Ordem).ToList();
            }

            return model;
        }

        public static Result<int> SaveRegistoDiario(RegistoDiarioModel registoDiario, string user, string ip)
        {
            return RegistoDiarioRepository.SaveRegistoDiarioAvaliacoes(registoDiario, user, ip);
        }

        /// <summary>
        /// Only zero is rejected here; any other id, including a negative one, goes to the
        /// repository.
        /// </summary>
        public static Result DeleteRegistoDiario(int idRegistoDiario)
        {
            if (idRegistoDiario == 0)
            {
                return Result.FromError("Registo diário inválido");
            }

            return RegistoDiarioRepository.DeleteRegistoDiario(idRegistoDiario);
        }

        /// <summary>
        /// The list comes from the class service and is then reordered in place through the ref
        /// parameter, using the sort setting stored for the daily-record area. Callers that read
        /// IdAnoAlunoPelaIdade pass true.
        /// </summary>
        public static List<DTOAlunoDaTurmaEDisciplina> GetAlunosDaTurma(int idTurma,
                                                                         bool calculaAnoAlunoPelaIdade = false)
        {
            var svc = new TurmaServiceNovoLayout();
            IEnumerable<DTOAlunoDaTurmaEDisciplina> lista = ((IEnumerable<DTOAlunoDaTurmaEDisciplina>)svc.DaListaAlunosTurma(idTurma, calculaAnoAlunoPelaIdade)).AsEnumerable();

            AlunosService.SetStudentsSorted(ref lista, x => x.NomeAluno, x => x.Ordem, x => x.Processo, AppItem.RegistoDiario);

            return lista.ToList();
        }

        /// <summary>
        /// Returns the distinct ids of mandatory descriptors that lack a non-blank answer for at
        /// least one student. Students with no evaluations at all are skipped, not reported. Every
        /// mandatory id passed in is checked against every student. For example, with mandatory ids
        /// {a, b}, a student who answered a with "Sim" and left b blank adds b. Another student who
        /// answered only b adds a, so the result is [b, a].
        /// </summary>
        public static List<string> GetDescritoresObrigatoriosPorPreencher(List<AlunoAvaliacaoModel> alunos, List<RegistoDiarioDescritorModel> descritores)
        {
            if (alunos == null || !alunos.Any()) return new List<string>();
            if (descritores == null || !descritores.Any()) return new List<string>();

            var idsDescritoresObrigatorios = descritores.Where(x => x.RespostaObrigatoria).Select(x => x.Id).ToList(); //id das perguntas
            if (idsDescritoresObrigatorios == null || !idsDescritoresObrigatorios.Any()) return new List<string>();

            var list = new List<string>();

            foreach (var aluno in alunos)
            {
                if (aluno.Avaliacoes == null || !aluno.Avaliacoes.Any()) continue;
                var descritoresAvaliacaoPorApreencher = idsDescritoresObrigatorios
                                                                        .Where(idDescritor => !aluno.Avaliacoes.Any(avaliacao => avaliacao.IdDescritor == idDescritor && !string.IsNullOrWhiteSpace(avaliacao.Avaliacao)));

                if (descritoresAvaliacaoPorApreencher != null && descritoresAvaliacaoPorApreencher.Any())
                {
                    list.AddRange(descritoresAvaliacaoPorApreencher);
                }
            }

            return list.Distinct().ToList();
        }

        /// <summary>
        /// Returns null when the record is missing or when building the workbook throws. The header
        /// is number, name, an unlabelled column filled by GetAvaliacao, then one column per
        /// descriptor name.
        /// </summary>
        public static Byte[] GetGridAsExcel(int idRegistoDiario)
        {
            var m = GetRegistoDiario(idRegistoDiario);
            if (m == null) return null;

            try
            {
                List<PretyXLS2007.Cell[]> lstCellCollections = new List<PretyXLS2007.Cell[]>();

                Int16 HeaderColor = 64;
                var centerH = NPOI.SS.UserModel.HorizontalAlignment.CENTER;
                var leftH = NPOI.SS.UserModel.HorizontalAlignment.LEFT;
                int SpaceBefore = 10;

                var f = new PretyXLS2007();

                var cabecalho = new List<PretyXLS2007.Cell>();
                cabecalho.Add(new PretyXLS2007.Cell("N.º", 1, HeaderColor, centerH));
                cabecalho.Add(new PretyXLS2007.Cell("Nome", 1, HeaderColor, centerH));
                cabecalho.Add(new PretyXLS2007.Cell("", 1, HeaderColor, centerH));
                if (m.Descritores != null && m.Descritores.Any())
                {
                    foreach (var descritor in m.Descritores)
                    {
                        cabecalho.Add(new PretyXLS2007.Cell(descritor.Nome, 1, HeaderColor, centerH));
                    }
                }

                lstCellCollections.Add(cabecalho.ToArray());

                //sem dados
                if (m.Alunos == null || !m.Alunos.Any())
                {
                    f.AddShet(lstCellCollections, "Avaliações", SpaceBefore, 1);
                    return f.AsByteArray();
                }

                foreach (AlunoAvaliacaoModel item in m.Alunos)
                {
                    var linha = new List<PretyXLS2007.Cell>();
                    linha.Add(new PretyXLS2007.Cell(item.Numero.ToString(), 1, HeaderColor, leftH));
                    linha.Add(new PretyXLS2007.Cell(item.Nome, 1, HeaderColor, leftH));
                    linha.Add(new PretyXLS2007.Cell(item.GetAvaliacao(), 1, HeaderColor, leftH));

                    // Cells are matched by descriptor name, the same key used to deduplicate
                    // Descritores, so each column shows the answer whose descriptor text equals
                    // the header.
                    foreach (var descritor in m.Descritores)
                    {
                        linha.Add(new PretyXLS2007.Cell(item.GetAvaliacaoByNomeDescritor(descritor.Nome), 1, HeaderColor, leftH));
                    }
                    lstCellCollections.Add(linha.ToArray());
                }

                f.AddShet(lstCellCollections, "Avaliações", SpaceBefore, 1);
                return f.AsByteArray();
            }
            catch (Exception)
            {
                return null;
            }
        }



        #endregion


        #region PRIVATE STATIC METHODS

        /// <summary>
        /// Returns the years of a configuration, or an empty list when the lookup result, its value
        /// or its year list is null.
        /// </summary>
        private static List<int> GetAnosDaConfiguracao(string idConfiguracao)
        {
            var result = QuestionarioService.GetQuestionarioById(idConfiguracao);// configuração == questionário

            if (result == null || result.Value == null) return new List<int>();
            if (result.Value.Anos == null) return new List<int>();

            return result.Value.Anos;
        }

        /// <summary>
        /// Reads the configuration row selected by Fk_Escola 1. Its NumeroNaPautaProcesso flag
        /// chooses process number over class order in the student models.
        /// </summary>
        public static bool UsaProcesso()
        {
            var config = new Configuracao(Configuracao.Columns.Fk_Escola, 1);
            return config.NumeroNaPautaProcesso;
        }

        /// <summary>
        /// Maps a configuration's questions to descriptors. Inactive questions are dropped, and a
        /// null question list gives an empty result.
        /// </summary>
        internal static List<RegistoDiarioDescritorModel> GetDescritores(string idConfiguracao)
        {

            var result = QuestionarioService.GetQuestionarioById(idConfiguracao); // configuração == questionário
            RegistoDiarioQuestionario q = result.Value;
            var perguntas = q.GetPerguntas();

            if (perguntas == null) return new List<RegistoDiarioDescritorModel>();

            return perguntas.Where(x => x.Ativo).Select(x =>
            {
                var model = new RegistoDiarioDescritorModel
                {
                    Id = x.ID,
                    Nome = x.Texto,
                    Tipo = x.TipoDeResposta,
                    RespostaObrigatoria = x.RespostaObrigatoria,
                    Ordem = x.Ordem
                };

                if (x.OpcoesDeResposta != null && x.OpcoesDeResposta.Any())
                {
                    // For each answer option, the option id goes into IdDescritor and the option
                    // value into Avaliacao. These are the choices offered for the descriptor.
                    model.AvaliacoesPossiveis = x.OpcoesDeResposta.Select(z => new RegistoDiarioAvaliacaoModel
                    {
                        IdDescritor = z.ID,
                        Avaliacao = z.Valor
                    }).ToList();
                }

                return model;

            }).ToList();

        }

        /// <summary>
        /// Groups year rows by configuration and names each group by its years. Rows (A,1), (A,2),
        /// (B,3) become two items: A described from [1, 2] and B from [3].
        /// </summary>
        private static List<NamedItem<string>> GetConfiguracaoByAnos(List<int> idsAnos)
        {
            var list = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos);

            return list.GroupBy(x => x.IdConfiguracao).Select(x =>
            {
                return new NamedItem<string>(x.Key, Helper.GetDescricaoAnos(x.Select(z => z.IdAno).ToList()));
            }).ToList();
        }

        private static List<RegistoDiarioDescritorModel> GetDescritores(List<int> idsAnos)
        {
            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos);
            return GetDescritores(config);

        }

        /// <summary>
        /// Reads each configuration's questionnaire once and tags its descriptors with the
        /// configuration id and the description of its years. A configuration without active
        /// questions contributes nothing.
        /// </summary>
        private static List<RegistoDiarioDescritorModel> GetDescritores(List<RegistoDiarioConfiguracao> config)
        {
            var lista = new List<RegistoDiarioDescritorModel>();

            foreach (var transversal in config.GroupBy(x => x.IdConfiguracao))
            {
                var descritores = GetDescritores(transversal.Key).ToList();
                if (descritores.Any())
                {
                    var configDescricao = Helper.GetDescricaoAnos(transversal.Select(x => x.IdAno).ToList());
                    foreach (var descritor in descritores)
                    {
                        descritor.IdConfiguracao = transversal.Key;
                        descritor.NomeConfiguracao = configDescricao;
                    }

                    lista.AddRange(descritores);
                }
            }

            return lista;
        }


        /// <summary>
        /// A key do dicionário retornado é o ano do aluno.
        /// NOTA: Dois anos são considerados iguais (mesmo transversais) se os descritores tiverem os mesmos ids (do questionário)
        /// 2 transversais são semelhates = contém os mesmas descritores/perguntas
        /// </summary>
        /// <param name="idsAnos"></param>
        /// <returns></returns>
        private static Dictionary<int, List<RegistoDiarioDescritorModel>> GetDescritoresByAno(List<int> idsAnos)
        {
            // All years of one configuration point to the same list instance, so changing it
            // through one year changes it for the others. If a year belongs to several
            // configurations, the last group processed wins. The other GetRegistoDiario overload
            // keeps the first configuration instead.
            var dict = new Dictionary<int, List<RegistoDiarioDescritorModel>>();

            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos);
            List<RegistoDiarioDescritorModel> descritores;
            foreach (var transversal in config.GroupBy(x => x.IdConfiguracao))
            {
                descritores = GetDescritores(transversal.Key).ToList();

                foreach (var item in transversal)
                {
                    dict[item.IdAno] = descritores;
                }
            }


            return dict;

        }

        #endregion

    }

}
