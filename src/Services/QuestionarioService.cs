/*
 * Keeps each questionnaire as a serialized model under a prefixed key, and records which school
 * grades it covers, per school year, as configuration rows in the repository. Listing reads those
 * rows, groups them by questionnaire id and loads each model once. Create or edit checks the
 * chosen grades against other questionnaires, compares the old and new grade lists, deletes and
 * adds configuration rows, and only then writes the model. Deletion refuses a questionnaire whose
 * questions have answers, and removes its rows before its model.
 */
using galnevex.Services.Models;
using galnevex.Services.RegistoDiario.Helpers;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using galnevex.Services.Responses;
using InovarDal.AlunosOrmModel;
using InovarDal.Utils;
using InovarServices;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class QuestionarioService
    {
        /// <summary>
        /// Prefix of every persistence key built by BuildKey, so changing it leaves models stored
        /// under the old prefix unreachable.
        /// </summary>
        private const string NOME_QUESTIONARIO = "RegistoDiario";

        #region Getters
        /// <summary>
        /// Obtem todos os questionarios do ano letivo na DB. Obtem id de questionarios usados nas configurações, vai à DB e retorna a lista
        /// </summary>
        /// <returns></returns>
        public static Result<List<RegistoDiarioQuestionario>> GetAllQuestionarios(int anoLetivo)
        {
            var result = new List<RegistoDiarioQuestionario>();

            var usados = RegistoDiarioRepository.GetConfiguracaoByAnoLetivo(anoLetivo);

            // With no configuration rows for the year, an empty list is returned as success, even
            // if models exist in persistence.
            if(usados == null || !usados.Any()) { return Result<List<RegistoDiarioQuestionario>>.FromOk(result); }

            /* Obtem um grupo de ids de questionarios, agrupados pelo id de configuração
             * Códigos de configuração são diferentes mas apontam para questionarios iguais. Ao ir buscar cada registo, ver a lista
             * E não repetir questionários na listagem inicial com os vários códigos
             */
            foreach (var registo in usados.GroupBy(x => x.IdConfiguracao))
            {
                // Each grade has its own row, so a questionnaire covering grades 1, 2 and 3 has
                // three rows with one IdConfiguracao; grouping loads and lists it once.
                var query = GetQuestionarioById(registo.Key);

                if (query.Ok) { result.Add(query.Value); }
            }
   
            return Result<List<RegistoDiarioQuestionario>>.FromOk(result);
        }

        public static Result<RegistoDiarioQuestionario> GetQuestionarioById(string idQuestionario)
        {
            var q = NewModelPersistence.DeSerializeModel<RegistoDiarioQuestionario>(BuildKey(idQuestionario));
                
            // The title is rebuilt from Anos on every read instead of using the stored value.
            q.Titulo = Helper.GetDescricaoAnos(q.Anos);

            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }

        public static Result<List<SelectableNamedItem<int>>> GetAnos()
        {
            NivelEnsino[] niveisEnsino = { NivelEnsino.CICLO_ENSINO_MEDIO, NivelEnsino.CICLO_PRIMEIRO };

            // In Cabo Verde only pre-school grades are offered; elsewhere the two levels above are
            // used. Items come sorted by name, none selected.
            if (Culture.GetCountry() == Culture.Country.CaboVerde) { niveisEnsino = new NivelEnsino[] { NivelEnsino.PRE_ESCOLAR }; }

            return Result<List<SelectableNamedItem<int>>>.FromOk(UtilService.HashNomeAnoEscolarByNiveisEnsino(niveisEnsino)
                .Select(x => new SelectableNamedItem<int>(x.Key, x.Value.Designacao, false)).OrderBy(x => x.Name).ToList());
        }
        #endregion

        #region EditarQuestionario
        public static bool PerguntaTemRespostas(string idCofiguracao, string idDescritor)
        {
            return RegistoDiarioRepository.DescritorTemRespostas(idCofiguracao, idDescritor);
        }

        /// <summary>
        /// Cria ou edita configuração
        /// </summary>
        /// <param name="q"></param>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        public static Result<RegistoDiarioQuestionario> CreateOrEdit(RegistoDiarioQuestionario q, int anoLetivo, string user, string ip)
        {
            // A null questionnaire returns null rather than a failed Result, so callers must check
            // for both.
            if (q == null) return null;

            // This check runs before an ID is generated, so for a new questionnaire q.ID is still
            // unset when passed to the repository.
            var valida = VerificaConfiguracaoEmUso(anoLetivo, q, q.Anos);

            if(!valida.Ok) { return valida; }

            #region Salvaguarda de ID no questionário
            //se é novo - gerar ID
            var novo = string.IsNullOrWhiteSpace(q.ID);

            if (novo)
            {
                q.ID = Guid.NewGuid().ToString();
            }
                
            #endregion

            // A new questionnaire is compared against an empty model, so all its grades count as
            // added; an edit is compared with the stored version.
            var old = novo ? new RegistoDiarioQuestionario() : QuestionarioService.GetQuestionarioById(q.ID).Value;

            var listaAnos = Helper.GetListStatus(old.Anos, q.Anos);

            #region Remover anos eliminados
            if (listaAnos.Removeu())
            {
                // Removed grades are checked again before their rows are deleted; a conflict stops
                // the edit before anything is written.
                valida = VerificaConfiguracaoEmUso(anoLetivo, q, listaAnos.Removidos);

                if (!valida.Ok) { return valida; }

                if (!RegistoDiarioRepository.DeleteConfiguracaoEmUso(q.ID, listaAnos.Removidos))
                {
                    return Result<RegistoDiarioQuestionario>.FromError("Ocorreu um erro ao tentar eliminar a configuração.");
                }
            }
                
            #endregion

            #region Gravar anos questionario

            // If saving the added rows fails after removed rows were deleted, the deletions stand
            // and the model is not rewritten.
            if (listaAnos.Adicionou())
            {
                var res = SaveConfiguracao(q, listaAnos.Adicionados, anoLetivo, user, ip);

                if (!res.Ok) { return res; }
            }

            //set defaults
            if (novo)
            {
                //se o questionário é construído a partir de uma copia, vai buscar as seccoes da cópia
                if (!string.IsNullOrWhiteSpace(q.IdQuestionarioBase))
                {
                    // Sections are taken from the base questionnaire only on creation; edits keep
                    // the sections the caller sent.
                    var copia = QuestionarioService.GetQuestionarioById(q.IdQuestionarioBase).Value;

                    q.Seccoes = copia.Seccoes;
                }
                else
                {
                    q.SetDefault();
                } 
            }

            #endregion

            #region Gravar questionario
            //Atualiza Titulo
            q.Titulo = Helper.GetDescricaoAnos(q.Anos);

            // An edit that sends back the stored creation date keeps it; only an unset (MinValue)
            // date is replaced with now.
            if (q.DataCriacao == DateTime.MinValue) { q.DataCriacao = DateTime.Now; }

            NewModelPersistence.SerializeModel(q, BuildKey(q.ID));
            #endregion

            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }


        /// <summary>
        /// Guarda informação na db, não faz validações
        /// </summary>
        /// <param name="q"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static Result<RegistoDiarioQuestionario> SavePerguntas(RegistoDiarioQuestionario q, string user, string ip)
        {
            // Writes the model without checking grades or touching configuration rows; q.ID must
            // already be set, and user and ip are not used.
            NewModelPersistence.SerializeModel(q, BuildKey(q.ID));

            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }
        #endregion

        #region EliminarQuestionario
        public static Result Delete(string idConfiguracao)
        {
            //valida se tem respostas
            if (GetQuestionarioById(idConfiguracao).Value.GetPerguntas().Select(x=> x.ID).Any(idPergunta=> PerguntaTemRespostas(idConfiguracao, idPergunta) ))
            {
                return Result.FromError("Um ou mais itens já têm resposta");
            }

            // Rows go first; if their deletion fails, the model stays in persistence and the
            // questionnaire can still be loaded.
            if (!RegistoDiarioRepository.DeleteConfigByIdConfiguracao(idConfiguracao))
            {
                return Result.FromError("Ocorreu um erro ao tentar eliminar a configuração.");
            }

            NewModelPersistence.Delete(BuildKey(idConfiguracao));

            return Result.FromOk();
        }
        #endregion

        #region Private

        /// <summary>
        /// Returns an error naming the grades already taken, or success wrapping q so CreateOrEdit
        /// can return either result as is.
        /// </summary>
        private static Result<RegistoDiarioQuestionario> VerificaConfiguracaoEmUso(int anoLetivo, RegistoDiarioQuestionario q, List<int> anos)
        {
            var usados = RegistoDiarioRepository.GetConfiguracaoEmUso(anoLetivo, q.ID, anos);

            if (usados != null && usados.Any())
            {
                var ids = usados.Select(x => x.IdAno).ToList();

                return Result<RegistoDiarioQuestionario>.FromError(string.Format("Os seguintes anos já estão em uso: {0}",
                        Helper.GetDescricaoAnos(ids)));
            }

            return Result<RegistoDiarioQuestionario>.FromOk(q);
        }

        /// <summary>
        /// Builds one row per grade, linking the questionnaire ID to the grade and school year; any
        /// exception from the repository becomes an error with its message.
        /// </summary>
        private static Result<RegistoDiarioQuestionario> SaveConfiguracao(RegistoDiarioQuestionario q, List<int> anos, int anoLetivo, string user, string ip)
        {
            try
            {
                var lista = new List<RegistoDiarioConfiguracao>();

                //cria o modelo
                foreach (var ano in anos)
                {
                    lista.Add(new RegistoDiarioConfiguracao { IdConfiguracao = q.ID, IdAno = ano, AnoLetivo = anoLetivo });
                }

                RegistoDiarioRepository.SaveRegistoDiarioConfiguracao(lista, user, ip);

                return Result<RegistoDiarioQuestionario>.FromOk(q);
            }
            catch (Exception e)
            {
                return Result<RegistoDiarioQuestionario>.FromError(e.Message);
            }
        }

        private static string BuildKey(string key)
        {
            // For an id "abc" the key is "RegistoDiario#abc".
            return string.Format("{0}#{1}", NOME_QUESTIONARIO, key);
        }
        #endregion

    }
}
