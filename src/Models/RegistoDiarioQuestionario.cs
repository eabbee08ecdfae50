/*
 * Questionnaire used as the daily record's template, adding the base questionnaire id and the
 * school years it applies to. SetDefault fills it with one unnamed section of six questions: three
 * meals sharing the same four answers, stool and nap with their own fixed options, and a free-text
 * observations field.
 */
using InovarDal.QuestionariosCommonObjects;
using System.Collections.Generic;

namespace galnevex.Services.RegistoDiario.Models
{
    public class RegistoDiarioQuestionario : QQuestionario
    {
        public string IdQuestionarioBase { get; set; }

        public List<int> Anos { get; set; }

        public RegistoDiarioQuestionario()
        {
            Anos = new List<int>();
        }

        /// <summary>
        /// Appends to the inherited Seccoes, which must already be a list; calling this twice adds
        /// a second section with the same ID.
        /// </summary>
        public void SetDefault()
        {
            // The three meal questions share these answer texts, and GetOpcoesFromTexto is called
            // once per question to build each one's options.
            var opcoesDefault = new List<string>() { "Comeu muito bem", "Comeu bem", "Comeu mal", "Não comeu" };

            // Question IDs are fixed literals, so the defaults carry the same identifiers every
            // time SetDefault runs, and Ordem runs from 1 to 6.
            var perguntas = new List<QPergunta>()
            {
                new QPergunta { ID = "7b06d6fb-6354-4e41-9fbd-f0d2a4a13f66", Ordem = 1, Texto = "Pequeno-almoço", TipoDeResposta = QTipoDeResposta.SelecaoSimples, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, OpcoesDeResposta = QOpcaoResposta.GetOpcoesFromTexto(opcoesDefault), Seccao ="" },
                new QPergunta { ID = "c8a6b7c3-ee5c-41a2-840f-3a0e8d36b0d6", Ordem = 2, Texto = "Almoço", TipoDeResposta = QTipoDeResposta.SelecaoSimples, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, OpcoesDeResposta = QOpcaoResposta.GetOpcoesFromTexto(opcoesDefault), Seccao="" },
                new QPergunta { ID = "5b2f9561-e1cf-4917-bfc6-ecb764fc3b85", Ordem = 3, Texto = "Lanche", TipoDeResposta = QTipoDeResposta.SelecaoSimples, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, OpcoesDeResposta =  QOpcaoResposta.GetOpcoesFromTexto(opcoesDefault), Seccao="" },
                new QPergunta { ID = "a1d5a7ab-fc93-4a31-a903-d17bfc57c0e8", Ordem = 4, Texto = "Fezes",  TipoDeResposta = QTipoDeResposta.SelecaoSimples, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, OpcoesDeResposta = new List<QOpcaoResposta>(){ new QOpcaoResposta("aed62c03-64b1-4852-8749-0e28b6e89852","Duras", 1), new QOpcaoResposta("09c7dca2-ba0c-4bb7-bf28-cab7bc0ef178", "Normais", 2), new QOpcaoResposta("1db7f4c7-bc92-464c-aa4a-1a36e6b065fb", "Moles", 3), new QOpcaoResposta("5ac00a0d-3822-493d-b44d-6088dcb53c10", "Diarreia", 4), new QOpcaoResposta("8078bb01-98b6-4df4-8f22-23ec69ec00da", "Inexistentes", 5) }, Seccao = "" },
                new QPergunta { ID = "0a87f3f9-aa7a-4fa1-bd4a-218b8e5d70c7", Ordem = 5, Texto = "Sesta",  TipoDeResposta = QTipoDeResposta.SelecaoSimples, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, OpcoesDeResposta = new List<QOpcaoResposta>() { new QOpcaoResposta("d8a8fa2e-3678-42b3-b480-bc8741477e27","Tranquila", 1), new QOpcaoResposta("75aaf73d-408b-4fe1-a128-0cc9343622d5", "Agitada", 2), new QOpcaoResposta("9279db0d-3b0f-4681-a28f-cd3a6712b243", "Não dormiu", 3) }, Seccao="" },
                new QPergunta { ID = "e43bf14a-c884-46b8-8349-080d9b99260a", Ordem = 6, Texto = "Observações",  TipoDeResposta = QTipoDeResposta.SeccaoTexto, Ativo = true, PodeSerDesativada = true, PodeSerApagado = true, Seccao = ""} 
            };

            // All six questions go into this single section, which has an empty name and order 1.
            Seccoes.Add(new QSeccao { ID = "b3c9e5f4-3ff0-45df-a44e-a7b9309ddc8d", Nome = "", Ordem = 1, Perguntas = perguntas});
        }
    }
}
