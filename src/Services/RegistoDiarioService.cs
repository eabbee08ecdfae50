/*
 * Builds and maintains a class's daily assessment records, all through static methods that keep no
 * state between calls. The class's students come from GetAlunosDaTurma, and GetIdsAnos turns them
 * into year ids: the enrolment year (FK_Ano) in Angola, otherwise the year derived from age
 * (IdAnoAlunoPelaIdade). Those year ids and the class's school year select configuration rows from
 * the repository, and each configuration id is resolved into descriptors by reading its
 * questionnaire's active questions. The two-argument GetRegistoDiario fills the editing grid with
 * every configured descriptor, while the one-argument overload, which GetGridAsExcel also uses,
 * shows only descriptors that appear in stored evaluations.
 */
using Relatorios.Alunos;
using galnevex.Services.Models;
using galnevex.Services.RegistoDiario.Helpers;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.Responses;
using InovarDal.AlunosOrmModel;
using InovarDal.DALENSINOBASICO;
using InovarDal.QuestionariosCommonObjects;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.API.Alunos;
using InovarServices.DALDTOs;
using InovarServices.GLOBAL_;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using ManageExcel;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>
    /// Has no fields: every method reads fresh data from the repositories and services on each
    /// call.
    /// </summary>
    public partial class RegistoDiarioService
    {
        public static List<RegistoDiarioTurmaModel> GetRegistosDiariosDaTurma(int idTurma)
        {
            // The display name is the record's zero-padded date, with " (com cartaz)" appended
            // when the record has at least one entry in Cartazes.
            var registos = RegistoDiarioRepository.GetRegistosDiariosDaTurma(idTurma);
            foreach (var registo in registos)
            {
                registo.Nome = registo.Data.To_ddmmyyyy_ZeroPadded();
                if(registo.Cartazes != null && registo.Cartazes.Any())
                {
                    registo.Nome += " (com cartaz)";
                }
            }

            return registos;
        }

        /// <summary>
        /// Returns one item per configuration id that covers any student's year in the class's
        /// school year, named after the years it covers.
        /// </summary>
        public static List<NamedItem<string>> GetConfiguracaoByTurma(int idTurma)
        {
            var anoLetivo = TurmaService.GetAnoLectivoTurma(idTurma);
            bool isAngola = Culture.GetCountry() == Culture.Country.Angola;
            // The age-based year is only asked for outside Angola, because only there does
            // GetIdsAnos read IdAnoAlunoPelaIdade.
            var alunos = GetAlunosDaTurma(idTurma, !isAngola);

            // A class with no students returns an empty list before any configuration query is
            // made.
            if(alunos == null || !alunos.Any())
            {
                return new List<NamedItem<string>>();
            }

            var idsAnos = GetIdsAnos(alunos, isAngola).Distinct();
            return GetConfiguracaoByAnos(idsAnos.ToList(), anoLetivo);
        }

        /// <summary>
        /// Editing overload: an id of zero or less yields a new record dated today for the given
        /// class, with no stored fields copied. Students are always loaded from the idTurma
        /// argument.
        /// </summary>
        public static RegistoDiarioModel GetRegistoDiario(int idRegistoDiario, int idTurma)
        {
            var model = new RegistoDiarioModel
            {
                Data = DateTime.Now.Date,
                IdTurma = idTurma
            };

            if (idRegistoDiario > 0)
            {
                var registoDiario = RegistoDiarioRepository.GetRegistoDiarioByIdOrNew(idRegistoDiario);
                model.Id = registoDiario.Id;
                model.Data = registoDiario.Data;
                model.IdProfessor = registoDiario.IdProfessor;
                model.IdTurma = registoDiario.IdTurma;
                model.AnoLetivo = registoDiario.AnoLetivo;
                model.Publicado = registoDiario.Publicado;
            }

            bool usaProcesso = UsaProcesso();
            bool isAngola = Culture.GetCountry() == Culture.Country.Angola;
            var alunos = GetAlunosDaTurma(idTurma, !isAngola);
            // A lookup returns an empty sequence for a missing key, so students with no stored
            // evaluations simply get no entries in the loop below.
            var avaliacoesAlunos = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario).ToLookup(x => x.IdMatricula);

            List<int> idsAnos = GetIdsAnos(alunos, isAngola);
            var anoLetivo = TurmaService.GetAnoLectivoTurma(idTurma);
            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos, anoLetivo);
            var totalAlunosSemConfiguracao = 0;
            // Maps each year id to the first configuration returned for it. If two configurations
            // cover the same year, only the first is used; for example rows (year 3, A) and (year
            // 3, B) map year 3 to A.
            var configMap = config.GroupBy(x => x.IdAno).ToDictionary(x => x.Key, z => z.First().IdConfiguracao);

            // Every descriptor of every matched configuration goes into the header, whether or not
            // it has stored evaluations.
            model.Descritores = GetDescritores(config);

            var idsSituacoesMatriculado = new UtilService().GetSituacoesMatriculado();

            foreach (var aluno in alunos)
            {
                // Students whose year (age-derived, or the enrolment's FK_Ano in Angola) has no
                // configuration are counted and left out of the grid.
                if (!configMap.TryGetValue(!isAngola ? aluno.IdAnoAlunoPelaIdade : aluno.FK_Ano, out var idConfiguracao))
                {
                    totalAlunosSemConfiguracao++;
                    continue;
                }

                var alunoAvaliacoes = new AlunoAvaliacaoModel
                {
                    IdMatricula = aluno.FK_Matricula,
                    IdAluno = aluno.PK_Aluno,
                    Nome = aluno.NomeAluno,
                    Numero = usaProcesso ? aluno.Processo : aluno.Ordem,
                    IdConfiguracao = idConfiguracao,
                };

                // Students whose enrolment situation is not one of the "enrolled" situations get
                // its abbreviation shown next to them.
                if (!idsSituacoesMatriculado.Contains(aluno.FK_Situacao))
                {
                    alunoAvaliacoes.SituacaoMatricula = aluno.AbreviaturaSituacao;
                }

                model.Alunos.Add(alunoAvaliacoes);

                foreach (var alunoAvaliacao in avaliacoesAlunos[aluno.FK_Matricula])
                {
                    alunoAvaliacoes.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel
                    {
                        Id = alunoAvaliacao.Id,
                        IdDescritor = alunoAvaliacao.IdDescritor,
                        Descritor = alunoAvaliacao.Descritor,
                        Avaliacao = alunoAvaliacao.Avaliacao
                    });
                }
            }

            model.TotalAlunosSemConfiguracao = totalAlunosSemConfiguracao;

            return model;
        }

        /// <summary>
        /// Read-only overload: returns null for an unknown id, and a model with no students when
        /// the class is empty. Header columns are built only from descriptors that stored
        /// evaluations actually use.
        /// </summary>
        public static RegistoDiarioModel GetRegistoDiario(int idRegistoDiario)
        {
            var registoDiario = RegistoDiarioRepository.GetRegistoDiarioById(idRegistoDiario);

            if (registoDiario == null)
            {
                return null;
            }

            var model = new RegistoDiarioModel();

            model.Id = registoDiario.Id;
            model.Data = registoDiario.Data;
            model.IdProfessor = registoDiario.IdProfessor;
            model.IdTurma = registoDiario.IdTurma;
            model.AnoLetivo = registoDiario.AnoLetivo;
            model.Publicado = registoDiario.Publicado;

            bool usaProcesso = UsaProcesso();
            bool isAngola = Culture.GetCountry() == Culture.Country.Angola;
            var alunos = GetAlunosDaTurma(registoDiario.IdTurma, !isAngola);

            if (!alunos.Any())
            {
                return model;
            }

            var anoLetivo = TurmaService.GetAnoLectivoTurma(registoDiario.IdTurma);
            var avaliacoesAlunos = RegistoDiarioRepository.GetAvaliacoesAlunos(idRegistoDiario).ToLookup(x => x.IdMatricula);

            // Maps each year id to the active descriptors of its configuration, so each student is
            // matched against their own configuration.
            var descritoresByAnos = GetDescritoresByAno(GetIdsAnos(alunos, isAngola), anoLetivo);
            var idsSituacoesMatriculado = new UtilService().GetSituacoesMatriculado();

            foreach (var aluno in alunos)
            {
                // Students whose year has no configuration keep this empty list and end up with
                // TotalDescritores 0.
                List<RegistoDiarioDescritorModel> descritores = new List<RegistoDiarioDescritorModel>();

                if (isAngola)
                {
                    descritores = descritoresByAnos.ContainsKey(aluno.FK_Ano) ? descritoresByAnos[aluno.FK_Ano] : descritores;
                }
                else
                {
                    descritores = descritoresByAnos.ContainsKey(aluno.IdAnoAlunoPelaIdade) ? descritoresByAnos[aluno.IdAnoAlunoPelaIdade] : descritores;
                }

                var alunoAvaliacoes = new AlunoAvaliacaoModel
                {
                    IdMatricula = aluno.FK_Matricula,
                    IdAluno = aluno.PK_Aluno,
                    Nome = aluno.NomeAluno,
                    Numero = usaProcesso ? aluno.Processo : aluno.Ordem,
                    TotalDescritores = descritores.Count
                };

                if (!idsSituacoesMatriculado.Contains(aluno.FK_Situacao))
                {
                    alunoAvaliacoes.SituacaoMatricula = aluno.AbreviaturaSituacao;
                }

                model.Alunos.Add(alunoAvaliacoes);

                alunoAvaliacoes.Avaliacoes = new List<RegistoDiarioAvaliacaoModel>();
                // Indexed by descriptor id, so a stored evaluation can be matched to the student's
                // current configuration.
                var descritoresMap = descritores.ToLookup(x => x.Id);

                foreach (var alunoAvaliacao in avaliacoesAlunos[aluno.FK_Matricula])
                {
                    alunoAvaliacoes.Avaliacoes.Add(new RegistoDiarioAvaliacaoModel
                    {
                        Id = alunoAvaliacao.Id,
                        IdDescritor = alunoAvaliacao.IdDescritor,
                        Descritor = alunoAvaliacao.Descritor,
                        Avaliacao = alunoAvaliacao.Avaliacao
                    });

                    //note: o header da tabela é gerado através da lista de descritores (model.Descritores)
                    //ao carregar os registos diários de alunos, descritores que não estejam já presentes na
                    //lista devem ser adicionados para que apareçam no header da tabela

                    var descritorExiste = model.Descritores.Any(x => x.Nome == alunoAvaliacao.Descritor);

                    if (descritorExiste)
                    {
                        continue;
                    }

                    // An evaluation whose descriptor is not among the active descriptors of the
                    // student's configuration finds nothing here, so it adds no header column and
                    // its value has no column to appear under in the export.
                    var descritor = descritoresMap[alunoAvaliacao.IdDescritor].FirstOrDefault();

                    if(descritor != null)
                    {
                        model.Descritores.Add(descritor);
                        continue;
                    }
                }
            }

            if (model.Descritores != null && model.Descritores.Any())
            {
                // Descriptors are sorted by Ordem. LINQ OrderBy is stable, so descriptors from
                // different configurations with equal Ordem keep the order in which they were
                // first met.
                model.Descritores = model.Descritores.OrderBy(x => x.Ordem).ToList();
            }

            return model;
        }

        public static Result<int> SaveRegistoDiario(RegistoDiarioModel registoDiario, string user, string ip)
        {
            // Validation and persistence are left to the repository; user and ip are only passed
            // through.
            return RegistoDiarioRepository.SaveRegistoDiarioAvaliacoes(registoDiario, user, ip);
        }

        /// <summary>
        /// Saves a student's marks of the day and their reaction on the record; an unknown record
        /// is refused.
        /// </summary>
        public Result SaveAvaliacaoRegistoDiario(AvaliacaoRegistoDiario avaliacaoRegistoDiario, int idRegistoDiario, int idProfessor)
        {
            var registoDiario = RegistoDiarioRepository.GetRegistoDiarioById(idRegistoDiario);
            if (registoDiario == null)
            {
                return Result.FromError("Registo diário inválido");
            }

            return RegistoDiarioRepository.SaveAvaliacaoAluno(avaliacaoRegistoDiario, registoDiario, idProfessor);
        }

        public static Result DeleteRegistoDiario(int idRegistoDiario)
        {
            // Only zero is rejected here; any other id, negative ones included, goes to the
            // repository.
            if(idRegistoDiario == 0)
            {
                return Result.FromError("Registo diário inválido");
            }

            return RegistoDiarioRepository.DeleteRegistoDiario(idRegistoDiario);
        }

        public static List<DTOAlunoDaTurmaEDisciplina> GetAlunosDaTurma(int idTurma, bool calculaAnoAlunoPelaIdade = false)
        {
            var service = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout();

            // The flag is passed to the student query; callers pass true outside Angola, where
            // IdAnoAlunoPelaIdade is needed.
            var alunos = service.DaListaAlunosTurma(idTurma, calculaAnoAlunoPelaIdade).AsEnumerable();
            // The sequence is replaced in place through ref with the order chosen by the sorting
            // settings, using name, order and process number as possible keys.
            AlunosService.SetStudentsSorted(ref alunos, x => x.NomeAluno, x => x.Ordem, x => x.Processo, AppItem.EnsinoBasico, 1);

            return alunos.ToList();
        }

        public static List<int> GetIdsAnos(List<DTOAlunoDaTurmaEDisciplina> alunos, bool isAngola = false)
        {
            // Duplicates collapse in the set; for example students in years 5, 5 and 6 give two
            // ids.
            return new HashSet<int>(alunos.Select(x => {
                return isAngola ? x.FK_Ano : x.IdAnoAlunoPelaIdade;
            })).ToList();
        }

        /// <summary>
        /// Returns the distinct ids of the descriptors marked RespostaObrigatoria that a student
        /// with evaluations has left without a (non-blank) evaluation. Empty or null students or
        /// descriptors, or no mandatory descriptors, give an empty list.
        /// </summary>
        public static List<string> GetDescritoresObrigatoriosPorPreencher(List<AlunoAvaliacaoModel> alunos, List<RegistoDiarioDescritorModel> descritores)
        {
            if (alunos == null || !alunos.Any())
            {
                return new List<string>();
            }

            if (descritores == null || !descritores.Any())
            {
                return new List<string>();
            }

            var idsDescritoresObrigatorios = descritores.Where(x => x.RespostaObrigatoria).Select(x => x.Id).ToList();

            if (idsDescritoresObrigatorios == null || !idsDescritoresObrigatorios.Any())
            {
                return new List<string>();
            }

            var idsDescritoresEmFalta = new List<string>();

            foreach (var aluno in alunos)
            {
                // Students with no evaluations add nothing to the result.
                if (aluno.Avaliacoes == null || !aluno.Avaliacoes.Any())
                {
                    continue;
                }

                // Keeps the mandatory ids that no evaluation of this student answers. For example,
                // with mandatory ids {"d1","d2"}, one student with evaluations "d1" and "x" and
                // another with "d1", the result is ["d2"].
                var descritoresObrigatorios = idsDescritoresObrigatorios
                                                   .Where(idDescritor => !aluno.Avaliacoes.Any(avaliacao => avaliacao.IdDescritor == idDescritor && !string.IsNullOrWhiteSpace(avaliacao.Avaliacao)));

                if (descritoresObrigatorios == null || !descritoresObrigatorios.Any())
                {
                    continue;
                }

                idsDescritoresEmFalta.AddRange(descritoresObrigatorios);
            }

            return idsDescritoresEmFalta.Distinct().ToList();
        }

        /// <summary>
        /// Builds one sheet named "Avaliações" from the read-only model. It returns null for an
        /// unknown record or if anything throws while building.
        /// </summary>
        public static byte[] GetGridAsExcel(int idRegistoDiario)
        {
            var model = GetRegistoDiario(idRegistoDiario);

            if (model == null)
            {
                return null;
            }

            try
            {
                // The header row and the student rows share this list, with the header first, and
                // it becomes the sheet's rows.
                var linhas = new List<ExcelManager.PrettyXLSX.Cell[]>();
                short darkBgColor = 64;
                var boldCenter = ExcelManager.HorizontalAlignment.Center;
                var left = ExcelManager.HorizontalAlignment.Left;
                var measure = 10;

                var excel = new ExcelManager.PrettyXLSX();
                var headerCells = new List<ExcelManager.PrettyXLSX.Cell>();
                headerCells.Add(new ExcelManager.PrettyXLSX.Cell("N.º", 1, darkBgColor, boldCenter));
                headerCells.Add(new ExcelManager.PrettyXLSX.Cell("Nome", 1, darkBgColor, boldCenter));
                // The unnamed third column holds each student's overall value from GetAvaliacao.
                headerCells.Add(new ExcelManager.PrettyXLSX.Cell("", 1, darkBgColor, boldCenter));

                if(model.Descritores != null && model.Descritores.Any())
                {
                    foreach(var descritor in model.Descritores)
                    {
                        headerCells.Add(new ExcelManager.PrettyXLSX.Cell(descritor.Nome, 1, darkBgColor, boldCenter));
                    }
                }

                linhas.Add(headerCells.ToArray());

                // A class with no students still produces a workbook containing only the header
                // row.
                if(model.Alunos == null || !model.Alunos.Any())
                {
                    excel.AddShet(linhas, "Avaliações", measure, 1);
                    return excel.AsByteArray();
                }

                foreach (var aluno in model.Alunos)
                {
                    var cells = new List<ExcelManager.PrettyXLSX.Cell>();
                    // Data cells use the same style values as the header but are left-aligned.
                    cells.Add(new ExcelManager.PrettyXLSX.Cell(aluno.Numero.ToString(), 1, darkBgColor, left));
                    cells.Add(new ExcelManager.PrettyXLSX.Cell(aluno.Nome, 1, darkBgColor, left));
                    cells.Add(new ExcelManager.PrettyXLSX.Cell(aluno.GetAvaliacao(), 1, darkBgColor, left));

                    // Walks the descriptors in header order so each value lands under its column;
                    // with three descriptors both header and rows have six cells.
                    foreach (var descritor in model.Descritores)
                    {
                        // Values are found by descriptor name, matching how the header was
                        // deduplicated.
                        cells.Add(new ExcelManager.PrettyXLSX.Cell(aluno.GetAvaliacaoByNomeDescritor(descritor.Nome), 1, darkBgColor, left));
                    }

                    linhas.Add(cells.ToArray());
                }

                excel.AddShet(linhas, "Avaliações", measure, 1);

                return excel.AsByteArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the questionnaire's year list, or an empty list when the result, its value or
        /// its year list is null.
        /// </summary>
        private static List<int> GetAnosDaConfiguracao(string idConfiguracao)
        {
            var resultQuestionario = QuestionarioService.GetQuestionarioById(idConfiguracao);

            if(resultQuestionario == null || resultQuestionario.Value == null)
            {
                return new List<int>();
            }

            if(resultQuestionario.Value.Anos == null)
            {
                return new List<int>();
            }

            return resultQuestionario.Value.Anos;
        }

        public static bool UsaProcesso()
        {
            // Reads the configuration row selected by Fk_Escola = 1; NumeroNaPautaProcesso decides
            // which student number is shown.
            var config = new Configuracao(Configuracao.Columns.Fk_Escola, 1);
            return config.NumeroNaPautaProcesso;
        }

        /// <summary>
        /// Turns the questionnaire's questions into descriptors, keeping only active ones. Its
        /// Result is used directly, without the null checks GetAnosDaConfiguracao makes.
        /// </summary>
        internal static List<RegistoDiarioDescritorModel> GetDescritores(string idConfiguracao)
        {
            var perguntas = QuestionarioService.GetQuestionarioById(idConfiguracao).Value.GetPerguntas();

            if (perguntas == null)
            {
                return new List<RegistoDiarioDescritorModel>();
            }

            return perguntas.Where(x => x.Ativo)
                            .Select(x =>
                            {
                                var itemModel = new RegistoDiarioDescritorModel
                                {
                                    Id = x.ID,
                                    Nome = x.Texto,
                                    Tipo = x.TipoDeResposta,
                                    RespostaObrigatoria = x.RespostaObrigatoria,
                                    Ordem = x.Ordem
                                };

                                if (x.OpcoesDeResposta != null && x.OpcoesDeResposta.Any())
                                {
                                    // Each answer option becomes a possible assessment, with the
                                    // option's ID stored in IdDescritor and its value in
                                    // Avaliacao. Questions without options leave
                                    // AvaliacoesPossiveis at the model's default.
                                    itemModel.AvaliacoesPossiveis = x.OpcoesDeResposta
                                                                .Select(z => new RegistoDiarioAvaliacaoModel
                                                                {
                                                                    IdDescritor = z.ID,
                                                                    Avaliacao = z.Valor
                                                                })
                                                                .ToList();
                                }

                                return itemModel;
                            })
                            .ToList();
        }

        private static List<NamedItem<string>> GetConfiguracaoByAnos(List<int> idsAnos, int anoLetivo)
        {
            // Rows are grouped by configuration and each group is named from its years; for
            // example rows (A, 1), (A, 2), (B, 3) give two items, A named from years [1, 2] and B
            // from [3].
            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos, anoLetivo)
                                                .GroupBy(x => x.IdConfiguracao)
                                                .Select(x => new NamedItem<string>(
                                                                x.Key,
                                                                Helper.GetDescricaoAnos(
                                                                            x.Select(z => z.IdAno)
                                                                             .ToList()))
                                                       );
            return config.ToList();
        }

        /// <summary>
        /// Obter descritores da configuração de acordo com ids de anos e ano letivo
        /// </summary>
        private static List<RegistoDiarioDescritorModel> GetDescritores(List<int> idsAnos, int anoLetivo)
        {
            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos, anoLetivo);
            return GetDescritores(config);
        }

        /// <summary>
        /// Each configuration's questionnaire is read once, and the resulting descriptor lists are
        /// concatenated in group order.
        /// </summary>
        private static List<RegistoDiarioDescritorModel> GetDescritores(List<RegistoDiarioConfiguracao> config)
        {
            var itens = new List<RegistoDiarioDescritorModel>();

            //agrupar descritores por configuração
            //para que tenha a descrição dos anos correta
            var groupByConfig = config.GroupBy(x => x.IdConfiguracao);
            foreach(var group in groupByConfig)
            {
                var idConfiguracao = group.Key;
                var regDescriptors = GetDescritores(idConfiguracao).ToList();
         
                // Configurations with no active questions contribute nothing.
                if (regDescriptors.Any())
                {
                    var anosDesc = Helper.GetDescricaoAnos(group.Select(x => x.IdAno).ToList());
                    foreach (var model in regDescriptors)
                    {
                        // Every descriptor is tagged with its configuration and the description of
                        // the years that configuration covers, so identical question texts from
                        // different configurations can be told apart.
                        model.IdConfiguracao = idConfiguracao;
                        model.NomeConfiguracao = anosDesc;
                    }

                    itens.AddRange(regDescriptors);
                }
            }

            return itens;
        }

        /// <summary>
        /// Obter descritores da configuração de acordo com ids de anos e ano letivo
        /// </summary>
        private static Dictionary<int, List<RegistoDiarioDescritorModel>> GetDescritoresByAno(List<int> idsAnos, int anoLetivo)
        {
            var config = RegistoDiarioRepository.GetConfiguracaoByAnos(idsAnos, anoLetivo);
            var configGrouped = config.GroupBy(x => x.IdConfiguracao);
            var descsByAno = new Dictionary<int, List<RegistoDiarioDescritorModel>>();
            foreach (var gr in configGrouped)
            {
                // One descriptor list is built per configuration and shared as the same instance
                // by every year in it, so changing one year's list would change all of them; the
                // caller only reads them.
                var descritores = GetDescritores(gr.Key).ToList();
                foreach(var model in gr)
                {
                    // If a year appears in more than one configuration, the later group overwrites
                    // the earlier one for that year.
                    descsByAno[model.IdAno] = descritores;
                }
            }

            return descsByAno;
        }
    }
}
