/*
 * Manages daily-record questionnaires. Each questionnaire's content is kept as a serialized model
 * under a prefixed key, while its link to school years for an academic year is kept as
 * configuration rows in the repository. CreateOrEdit checks the requested years against
 * configurations in use and compares stored and incoming years. It then deletes rows for removed
 * years, inserts rows for added ones, fills sections for new questionnaires and finally persists
 * the model. Listing groups configuration rows by configuration id and loads each model once.
 * Deletion is refused while any question has answers, and the rows are removed before the
 * serialized model.
 */
using galnevex.Services.Models;
using galnevex.Services.RegistoDiario.Helpers;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.Responses;
using InovarDal.AlunosOrmModel;
using InovarDal.DALIDENT;
using InovarDal.Utils;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class QuestionarioService
    {
        /// <summary>
        /// Prefix for every persistence key, so a questionnaire with id "abc" is stored under
        /// "RegistoDiario#abc".
        /// </summary>
        private const string NOME_QUESTIONARIO = "RegistoDiario";

        public static Result<List<RegistoDiarioQuestionario>> GetAllQuestionarios(int anoLetivo)
        {
            var result = new List<RegistoDiarioQuestionario>();
            var configuracoesBd = RegistoDiarioRepository.GetConfiguracaoByAnoLetivo(anoLetivo);

            // A null or empty configuration set yields an empty Ok list rather than an error.
            if (configuracoesBd == null || !configuracoesBd.Any())
                return Result<List<RegistoDiarioQuestionario>>.FromOk(result);

            // Rows share a configuration id, one row per school year, so grouping loads each
            // questionnaire once; rows for years 1 and 2 under id X lead to a single load of X.
            var grupos = configuracoesBd.GroupBy(x => x.IdConfiguracao);

            foreach (var grupo in grupos)
            {
                var question = GetQuestionarioById(grupo.Key);
                // Loads whose result is not Ok are left out of the list without an error.
                if(question.Ok)
                    result.Add(question.Value);
            }

            return Result<List<RegistoDiarioQuestionario>>.FromOk(result);
        }

        public static Result<RegistoDiarioQuestionario> GetQuestionarioById(string idQuestionario)
        {
            var question = NewModelPersistence.DeSerializeModel<RegistoDiarioQuestionario>(BuildKey(idQuestionario));
            // The title is rebuilt from the years on every load instead of relying on a stored
            // value.
            question.Titulo = Helper.GetDescricaoAnos(question.Anos);
            return Result<RegistoDiarioQuestionario>.FromOk(question);
        }

        public static Result<List<SelectableNamedItem<int>>> GetAnos()
        {
            var dic = UtilService.HashNomeAnoEscolarByNiveisEnsino(NivelEnsino.Pre_Escolar, NivelEnsino.Ensino_Primario);
            // Items are ordered by designation rather than by year key, and all start unselected.
            var anos = dic.Select(x => new SelectableNamedItem<int>(x.Key, x.Value.Designacao, false)).OrderBy(x => x.Name).ToList();
            return Result<List<SelectableNamedItem<int>>>.FromOk(anos);
        }

        public static bool PerguntaTemRespostas(string idCofiguracao, string idDescritor)
        {
            return RegistoDiarioRepository.DescritorTemRespostas(idCofiguracao, idDescritor);
        }

        public static Result<RegistoDiarioQuestionario> CreateOrEdit(RegistoDiarioQuestionario q, int anoLetivo, string user, string ip)
        {
            // A null questionnaire returns null rather than an error Result, so callers must check
            // for null.
            if (q == null)
                return null;

            // The full year list is checked before any id is assigned or any row changes.
            var check = VerificaConfiguracaoEmUso(anoLetivo, q, q.Anos);
            if (!check.Ok)
                return check;

            var isNew = string.IsNullOrWhiteSpace(q.ID);
            if (isNew)
                q.ID = Guid.NewGuid().ToString();

            // An existing questionnaire is reloaded so its saved years can be compared with the
            // incoming ones; a new one is compared against a fresh model.
            var dbq = isNew ? new RegistoDiarioQuestionario() : GetQuestionarioById(q.ID).Value;

            var changes = Helper.GetListStatus(dbq.Anos, q.Anos);

            if (changes.Removeu())
            {
                // Removed years are checked again before their rows are deleted.
                check = VerificaConfiguracaoEmUso(anoLetivo, q, changes.Removidos);
                if (!check.Ok)
                    return check;

                var dres = RegistoDiarioRepository.DeleteConfiguracaoEmUso(q.ID, changes.Removidos);
                if (!dres)
                    return Result<RegistoDiarioQuestionario>.FromError("Ocorreu um erro ao tentar eliminar a configuração.");
            }

            if (changes.Adicionou())
            {
                // If inserting rows for added years fails, rows for removed years have already
                // been deleted by this point.
                var sres = SaveConfiguracao(q, changes.Adicionados, anoLetivo, user, ip);
                if (!sres.Ok)
                    return sres;
            }

            if (isNew)
            {
                // New questionnaires copy their sections from the base questionnaire when one is
                // named, otherwise they get defaults.
                if (!string.IsNullOrWhiteSpace(q.IdQuestionarioBase))
                {
                    var qbase = GetQuestionarioById(q.IdQuestionarioBase).Value;
                    q.Seccoes = qbase.Seccoes;
                }
                else
                {
                    q.SetDefault();
                }
            }

            q.Titulo = Helper.GetDescricaoAnos(q.Anos);

            // The creation date is set only when unset, so edits keep the original date.
            if (q.DataCriacao == DateTime.MinValue)
                q.DataCriacao = DateTime.Now;

            // The model is written last, after the configuration rows have been updated.
            NewModelPersistence.SerializeModel(q, BuildKey(q.ID));
            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }

        public static Result<RegistoDiarioQuestionario> SavePerguntas(RegistoDiarioQuestionario q, string user, string ip)
        {
            // Writes the model directly, without year checks or configuration row changes.
            NewModelPersistence.SerializeModel(q, BuildKey(q.ID));
            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }

        public static Result Delete(string idConfiguracao)
        {
            var q = GetQuestionarioById(idConfiguracao);

            var idPerguntas = q.Value.GetPerguntas().Select(x => x.ID);
            // One answered question is enough to block deletion; Any stops at the first one found.
            if(idPerguntas.Any(idPergunta => PerguntaTemRespostas(idConfiguracao, idPergunta)))
                return Result.FromError("Um ou mais itens já têm resposta");

            // If row deletion fails, the serialized model is kept.
            var dres = RegistoDiarioRepository.DeleteConfigByIdConfiguracao(idConfiguracao);
            if (!dres)
                return Result.FromError("Ocorreu um erro ao tentar eliminar a configuração.");

            NewModelPersistence.Delete(BuildKey(idConfiguracao));
            
            return Result.FromOk();
        }

        private static Result<RegistoDiarioQuestionario> VerificaConfiguracaoEmUso(int anoLetivo, RegistoDiarioQuestionario q, List<int> anos)
        {
            var configs = RegistoDiarioRepository.GetConfiguracaoEmUso(anoLetivo, q.ID, anos);
            if (configs != null && configs.Any())
            {
                // The error message lists the descriptions of the years found in use.
                var anosEmUso = configs.Select(x => x.IdAno).ToList();
                return Result<RegistoDiarioQuestionario>.FromError($"Os seguintes anos já estão em uso: {Helper.GetDescricaoAnos(anosEmUso)}");
            }

            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }

        private static Result<RegistoDiarioQuestionario> SaveConfiguracao(RegistoDiarioQuestionario q, List<int> anos, int anoLetivo, string user, string ip)
        {
            try
            {
                //Guardar na BD
                var configuracoes = new List<RegistoDiarioConfiguracao>();
                // Builds one row per year, all sharing the questionnaire id and the academic year.
                foreach (var ano in anos)
                {
                    configuracoes.Add(new RegistoDiarioConfiguracao
                    {
                        IdConfiguracao = q.ID,
                        IdAno = ano,
                        AnoLetivo = anoLetivo,
                    });    
                }
                RegistoDiarioRepository.SaveRegistoDiarioConfiguracao(configuracoes, user, ip);
                return Result<RegistoDiarioQuestionario>.FromOk(q);
            }
            catch (Exception e)
            {
                // Any exception during saving becomes an error Result carrying the exception
                // message.
                return Result<RegistoDiarioQuestionario>.FromError(e.Message);
            }
        }

        private static string BuildKey(string key) => $"{NOME_QUESTIONARIO}#{key}";
    }
}
