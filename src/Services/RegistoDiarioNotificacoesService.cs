/*
 * Stores messages for guardians when a daily log or a poster is published, and sends the teacher
 * an internal message when a student's reaction or comment is saved. Both publish paths start a
 * Task.Factory.StartNew task and return at once. Each builds a student-to-enrolment map and hands
 * a NotificaEEPublicado to TryNotificarEEPublicado. That method looks up each enrolment's
 * guardian, builds one message per student who has one, and saves them in a single batch. The
 * reaction path runs on the caller's thread and returns a Result. Exceptions inside the try blocks
 * are traced and become an error Result with the exception's text.
 */
using galnevex.Services.Responses;
using InovarDal;
using InovarServices;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Mensagens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InovarServices.EnsinoBasico;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using galnevex.Services.RegistoDiario.Models;

namespace galnevex.Services.RegistoDiario.Services
{
    public partial class RegistoDiarioNotificacoesService
    {
        /// <summary>
        /// Carries everything TryNotificarEEPublicado needs. IdsAlunoMatricula maps student id to
        /// enrolment id. Every message built from it shares the grouping key
        /// PrefixoIdMensagemAgrupada followed by Id, so "CartazPublicado_" with Id 42 gives
        /// "CartazPublicado_42".
        /// </summary>
        public partial class NotificaEEPublicado
        {
            public NotificaEEPublicado(int id, int idTurma, int idProfessor, int anoLetivo, string titulo, string mensagem, Dictionary<int, int> idsAlunoMatricula , string prefixoIdMensagemAgrupada)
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
            public Dictionary<int,int> IdsAlunoMatricula { get; set; }
            public string PrefixoIdMensagemAgrupada { get; set; }
        }


        /// <summary>
        /// Returns ok without saving anything when the map is null or empty. Otherwise each student
        /// becomes one message with a fresh GUID as its own id, the shared grouping key, and Id as
        /// text. Students whose enrolment has no guardian data are skipped.
        /// </summary>
        private static Result TryNotificarEEPublicado(NotificaEEPublicado dados , string user , string ip)
        {
            try
            {
                if (dados.IdsAlunoMatricula == null || !dados.IdsAlunoMatricula.Any())
                {
                    return Result.FromOk();
                }
              

                // The sender is the teacher's user account, resolved from IdProfessor, so every
                // message in the batch has the same sender.
                var emissor = new MensagemAlunoAppEmissor(UtilizadoresService.GetIdUtilizador(dados.IdProfessor), "", 0, "");
                var appItem = AppItem.Academica;
                var nifEscola = EscolaService.GetNIFEscola(1, appItem);
                List<MensagemAlunoApp> mensagens = new List<MensagemAlunoApp>();

                foreach (var item in dados.IdsAlunoMatricula)
                {
                    int idAluno = item.Key;
                    int idMatricula = item.Value;

                    // One guardian lookup per student, made separately for each entry in the map.
                    var dtoEE = new InovarServices.GLOBAL_.MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula, appItem);

                    if (dtoEE == null)
                        continue;

                    var destinatario = new MensagemAlunoAppDestinatario(dtoEE.Email, dtoEE.Tipo, dtoEE.Parentesco, true, dtoEE.PK_EncarregadoEducacao, true);
                    var alunoMensagem = new MensagemAlunoApp(Guid.NewGuid().ToString(), dados.AnoLetivo, idAluno, dados.Titulo, "", dados.Mensagem, default(DateTime), appItem, dados.IdTurma, emissor, destinatario, false, null, $"{dados.PrefixoIdMensagemAgrupada}{dados.Id}", dados.Id.ToString());

                    mensagens.Add(alunoMensagem);

                }

                // All messages go in one save call, which is still made with an empty list when
                // every student was skipped.
                MensagensAlunosService.SaveMensagens(mensagens, nifEscola, user, ip);

                return Result.FromOk();
            }catch(Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return Result.FromError(e.ToString());
            }
        }

        /// <summary>
        /// Only students with an evaluation row in this log are notified. When there are none, the
        /// task ends before any message is built.
        /// </summary>
        public static void TryNotificarEERegistoDiarioPublicado(RegistoDiarioModel registoDiario, string user, string ip)
        {
            Task.Factory.StartNew(() =>
            {
                var respostaAvaliacoes = Repositories.RegistoDiarioRepository.GetAvaliacoesAlunos(registoDiario.Id);

                if (respostaAvaliacoes == null || !respostaAvaliacoes.Any())
                {
                    return;
                }

                // Grouping by student keeps one entry per student even if they have several rows,
                // and the first row's enrolment is used. Rows (7,70), (7,71), (8,80) give {7:70,
                // 8:80}.
                Dictionary<int, int> idsAlunoMatricula = respostaAvaliacoes.GroupBy(x => x.IdAluno).ToDictionary(x => x.Key, z => z.First().IdMatricula);

                TryNotificarEEPublicado(new NotificaEEPublicado(
                          registoDiario.Id,
                          registoDiario.IdTurma,
                          registoDiario.IdProfessor,
                          registoDiario.AnoLetivo,
                          $"Foi publicado o registo diário de {Dates.To_ddmmyyyy_ZeroPadded(registoDiario.Data)}.",
                          "",
                          idsAlunoMatricula,
                          "RegistoDiarioPublicado_")
                      , user, ip);
            });
        }

        /// <summary>
        /// Recipients come from GetIdAlunosIdMatriculasCartaz: the poster's selected students, or
        /// the whole class when none are selected. The grouping key is built from the log's Id, not
        /// the poster's.
        /// </summary>
        public static void TryNotificarEECartazPublicado(InovarDal.AlunosOrmModel.RegistoDiarioCartaz cartaz , string user , string ip )
        {
            Task.Factory.StartNew(() =>
            {
                var registoDiario = RegistoDiarioService.GetRegistoDiario(cartaz.IdRegistoDiario);

                Dictionary<int, int> idsAlunoMatricula = RegistoDiarioCartazService.GetIdAlunosIdMatriculasCartaz(registoDiario.IdTurma, cartaz.Id);

                TryNotificarEEPublicado(new NotificaEEPublicado(
                          registoDiario.Id,
                          registoDiario.IdTurma,
                          registoDiario.IdProfessor,
                          registoDiario.AnoLetivo,
					      $"Foi publicado um cartaz para o registo diário de {Dates.To_ddmmyyyy_ZeroPadded(registoDiario.Data)}.",
                          "", 
                          idsAlunoMatricula,
                          "CartazPublicado_")
                      , user, ip);
            });
        }

        /// <summary>
        /// The body starts "Para o aluno {name} " and grows by case. With reaction 3 and comment
        /// "Bom" it reads "...foi marcada a reação de “…” e escrito o seguinte comentário ao
        /// registo diário de dd/mm/yyyy:" followed by a new line and "Bom.". With only a comment it
        /// reads "...foi escrito o seguinte comentário...". With only a reaction it ends "no
        /// registo diário de dd/mm/yyyy.". With neither, the prefix alone is sent.
        /// </summary>
        public static Result TryNotificarDTRegistoDiarioReacao(InovarDal.AlunosOrmModel.RegistoDiario registoDiario ,int idMatricula ,  int? idReacao , string comentario)
        {
            try
            {
                int idAluno = new InovarServices.EnsinoBasico.MatriculaService().DaIDAlunoDaMatricula(idMatricula);
                var nomeAluno = AlunoService.GetNomeAluno(idAluno);

                var nomeDataRegistoDiario = registoDiario.Data.To_ddmmyyyy_ZeroPadded();

                var titulo = $"Reação ao registo diário de {nomeDataRegistoDiario}";

                var descricao = $"Para o aluno {nomeAluno} ";

                var descricaoComentario = $"escrito o seguinte comentário ao registo diário de {nomeDataRegistoDiario}:{Environment.NewLine}{comentario}.";

                // A null idReacao makes this lifted comparison false, so null behaves like zero or
                // a negative id.
                if ( idReacao > 0)
                {
                    descricao += $"foi marcada a reação de “{RegistoDiarioEmojisConsulta.GetDescricaoById(idReacao)}” ";
                    if (string.IsNullOrWhiteSpace(comentario))
                    {
                        descricao += $"no registo diário de {nomeDataRegistoDiario}.";
                    }
                    else
                    {
                        descricao += $"e {descricaoComentario}";
                    }
                }
                else
                {
                    if(!string.IsNullOrWhiteSpace(comentario))
                        descricao += $"foi {descricaoComentario}";
                }

                var idUtilizador = UtilizadoresService.GetIdUtilizador(registoDiario.IdProfessor);

                // A teacher with no user account (id 0) gets an error Result before anything is
                // sent.
                if (idUtilizador == 0)
                    return Result.FromError("Não foi possível notificar o docente.");

                new MensagensService().EnviaMensagemByInovar(new List<int> { idUtilizador }, titulo, descricao);
                
                return Result.FromOk();

            }catch(Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return Result.FromError(e.ToString());
            }
        }
    }
}
