/*
 * Command bytes for ABS settings, typed byte to match the command parameter of SendAbsCommand.
 */
namespace IxnoRia
{
    internal static class AbsProtocol
    {
        // Comandos de cada seccion de la pagina ABS.
        public const byte Active    = 33;
        public const byte Frequency = 34;
        public const byte Intensity = 35;
        public const byte Variance  = 37;
    }
}
