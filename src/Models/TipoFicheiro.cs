/*
 * Enumerates two file kinds, Imagem and Anexo, with fixed numeric values.
 */
namespace galnevex.Services.RegistoDiario.Models
{
    public enum TipoFicheiro
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of 0 is neither member.
        /// </summary>
        Imagem = 1,
        Anexo = 2
    }
}
