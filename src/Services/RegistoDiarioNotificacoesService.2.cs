/*
 * Sends notifications about the registo diário: messages to encarregados de educação when a
 * registo diário or a cartaz is published, and a message to the teacher when a reaction or comment
 * is left. The two publication methods gather aluno-to-matrícula pairs on a background task, wrap
 * them in a NotificaEEPublicado and pass it to TryNotificarEEPublicado. That method builds one
 * MensagemAlunoApp per student whose encarregado is found and saves them all in a single call. The
 * background work is started and not awaited, so callers return before any message is saved. The
 * result of TryNotificarEEPublicado is not used by either caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Repositories;
using InovarMais.Core.Extensions;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioNotificacoesService
    {
        public partial class NotificaEEPublicado
        {
            /// <summary>
            /// Carries everything TryNotificarEEPublicado needs; IdsAlunoMatricula maps student id
            /// to matrícula id and drives one message per entry.
            /// </summary>
            public NotificaEEPublicado(
                int id,
                int idTurma,
                int idProfessor,
                int anoLetivo,
                string titulo,
                string mensagem,
                Dictionary<int, int> idsAlunoMatricula,
                string prefixoIdMensagemAgrupada)
            {
                Id = id;
                IdTurma = idTurma;
                IdProfessor = idProfessor;
                AnoLetivo = anoLetivo;
                Titulo = titulo;
                Mensagem = mensagem;
                IdsAlunoMatricula = idsAlunoMatricula;
                PrefixoIdMensagemAgrupada = prefixoIdMensagemAgrupada;
            }

            public int Id { get; set; }
            public int IdTurma { get; set; }
            public int IdProfessor { get; set; }
            public int AnoLetivo { get; set; }
            public string Titulo { get; set; }
            public string Mensagem { get; set; }
            public Dictionary<int, int> IdsAlunoMatricula { get; set; }

            /// <summary>
            /// Joined with Id to form the grouping id shared by all messages of one notification.
            /// </summary>
            public string PrefixoIdMensagemAgrupada { get; set; }
        }

        /// <summary>
        /// Any exception is caught and returned as an error result holding the exception text, so
        /// nothing escapes to the caller.
        /// </summary>
        private static Responses.Result TryNotificarEEPublicado(NotificaEEPublicado dados, string user, string ip)
        {
            try
            {
                // An empty or null map returns Ok before any user, school or encarregado lookup is
                // done.
                if (dados.IdsAlunoMatricula == null || !dados.IdsAlunoMatricula.Any())
                    return Responses.Result.FromOk();

                var id_professor = UtilizadoresService.GetIdUtilizador(dados.IdProfessor);
                // One sender, built from the teacher's user id, is shared by every message in the
                // batch.
                var emissor = new InovarServices.MensagemAlunoAppEmissor(id_professor, "", 0, "");
                var prioridade = InovarMais.Core.Shared.AppItem.DIRETOR_DE_TURMA;
                var nifEscola = EscolaService.GetNIFEscola(1, prioridade);

                var mensagens = new List<InovarServices.MensagemAlunoApp>();
                foreach (var kv in dados.IdsAlunoMatricula)
                {
                    var idAluno = kv.Key;
                    var idMatricula = kv.Value;

                    var ee = new InovarServices.GLOBAL_.MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula, prioridade);
                    // Students whose encarregado data cannot be found are skipped silently, so the
                    // batch can be smaller than the map.
                    if (ee == null)
                        continue;
                    var destinatario = new InovarServices.MensagemAlunoAppDestinatario(ee.Email, ee.Tipo, ee.Parentesco, true, ee.PK_EncarregadoEducacao, true);

                    // Each message gets a fresh Guid, while the grouping id is shared, e.g. prefix
                    // "CartazPublicado_" with Id 42 gives "CartazPublicado_42" on every message.
                    var mensagem = new InovarServices.MensagemAlunoApp(
                        Guid.NewGuid().ToString(),
                        dados.AnoLetivo,
                        idAluno,
                        dados.Titulo,
                        "",
                        dados.Mensagem,
                        default(DateTime), prioridade, dados.IdTurma,
                        emissor,
                        destinatario,
                        false, default(DateTime?),
                        dados.PrefixoIdMensagemAgrupada + dados.Id,
                        dados.Id.ToString());

                    mensagens.Add(mensagem);
                }

                // Saved as one batch after the loop, so an exception while building any message
                // means none of them are saved.
                MensagensAlunosService.SaveMensagens(mensagens, nifEscola, user, ip);
                return Responses.Result.FromOk();
            }
            catch (Exception ex)
            {
                return Responses.Result.FromError(ex.ToString());
            }
        }

        /// <summary>
        /// Inicia uma task que procura todos os EE dos alunos associados ao registo diário e notifica-os
        /// </summary>
        public static void TryNotificarEERegistoDiarioPublicado(RegistoDiarioModel registoDiario, string user, string ip)
        {
            // The caller returns at once; this body runs later on a thread-pool thread, using the
            // registoDiario, user and ip captured here.
            Task.Factory.StartNew(() =>
            {
                var avaliacoesAluno = RegistoDiarioRepository.GetAvaliacoesAlunos(registoDiario.Id);
                // With no avaliações stored for the registo diário there is nobody to notify and
                // the task ends.
                if (avaliacoesAluno == null || !avaliacoesAluno.Any())
                    return;

                // A student may have several avaliações; GroupBy then First keeps one matrícula
                // per student so ToDictionary cannot hit a duplicate key.
                var idsAlunoMatricula = avaliacoesAluno
                    .GroupBy(x => x.IdAluno)
                    .ToDictionary(
                        x => x.Key,
                        z => z.First().IdMatricula);

                var notificacao = new NotificaEEPublicado(
                    registoDiario.Id,
                    registoDiario.IdTurma,
                    registoDiario.IdProfessor,
                    registoDiario.AnoLetivo,
                    $"Foi publicado o registo diário de {registoDiario.Data.To_ddmmyyyy_ZeroPadded()}.",
                    "",
                    idsAlunoMatricula,
                    "RegistoDiarioPublicado_");
                // The mensagem body is empty; the title alone carries the date text.
                TryNotificarEEPublicado(notificacao, user, ip);

            });
        }
        public static void TryNotificarEECartazPublicado(InovarDal.AlunosOrmModel.RegistoDiarioCartaz cartaz, string user, string ip)
        {
            Task.Factory.StartNew(() =>
            {
                // Reloads the registo diário so its turma, teacher, school year and date are
                // available for the message.
                var registoDiario = RegistoDiarioService.GetRegistoDiario(cartaz.IdRegistoDiario);

                var idAlunosIdMatriculas = RegistoDiarioCartazService.GetIdAlunosIdMatriculasCartaz(registoDiario.IdTurma, cartaz.Id);

                // The registo diário id, not the cartaz id, is passed as Id, so the grouping id
                // and last message field identify the registo diário.
                var notificacao = new NotificaEEPublicado(
                    registoDiario.Id,
                    registoDiario.IdTurma,
                    registoDiario.IdProfessor,
                    registoDiario.AnoLetivo,
                    $"Foi publicado um cartaz para o registo diário de {registoDiario.Data.To_ddmmyyyy_ZeroPadded()}.",
                    "",
                    idAlunosIdMatriculas,
                    "CartazPublicado_");
                TryNotificarEEPublicado(notificacao, user, ip);

            });
        }

        /// <summary>
        /// Builds a Portuguese text from the optional reaction and comment and sends it to the
        /// registo diário's teacher; exceptions become an error result.
        /// </summary>
        public static Responses.Result TryNotificarDTRegistoDiarioReacao(InovarDal.AlunosOrmModel.RegistoDiario registoDiario, int idMatricula, int? idReacao, string comentario)
        {
            try
            {
                var idAluno = new InovarServices.EnsinoBasico.MatriculaService().DaIDAlunoDaMatricula(idMatricula);
                var nomeAluno = AlunoService.GetNomeAluno(idAluno);

                var dataStr = registoDiario.Data.To_ddmmyyyy_ZeroPadded();
                var assunto = $"Reação ao registo diário de {dataStr}";
                var mensagem = $"Para o aluno {nomeAluno} ";

                // Shared tail used both after a reaction ("e escrito ...") and on its own ("foi
                // escrito ...").
                var textoEscrito = $"escrito o seguinte comentário ao registo diário de {dataStr}:" + Environment.NewLine + $"{comentario}.";

                // A null idReacao makes this lifted comparison false, so it follows the
                // no-reaction branch.
                if (idReacao > 0)
                {
                    mensagem += $"foi marcada a reação de “{RegistoDiarioEmojisConsulta.GetDescricaoById(idReacao)}” ";
                    if (string.IsNullOrWhiteSpace(comentario))
                        mensagem += $"no registo diário de {dataStr}.";
                    else
                        mensagem += $"e " + textoEscrito;
                }
                else
                {
                    // With neither a reaction nor a comment, only the opening "Para o aluno ..."
                    // text remains in the message.
                    if (!string.IsNullOrWhiteSpace(comentario))
                        mensagem += $"foi " + textoEscrito;
                }

                var id_professor = UtilizadoresService.GetIdUtilizador(registoDiario.IdProfessor);
                // A user id of 0 means the teacher has no user to message, so an error is returned
                // instead of sending.
                if (id_professor == 0)
                    return Responses.Result.FromError("Não foi possível notificar o docente.");

                var ms = new InovarServices.GLOBAL_.Mensagens.MensagensService();
                ms.EnviaMensagemByInovar(new List<int> { id_professor }, assunto, mensagem);

                return Responses.Result.FromOk();
            }
            catch (Exception ex)
            {
                return Responses.Result.FromError(ex.ToString());
            }
        }
    }
}
