namespace IxnoRia.Models
{
    // Estado fisico del hardware ABS.
    internal struct AbsHardwareState
    {
        // True si una caja electronica ABS compatible esta conectada.
        public bool ControllerConnected;
        // True si la fuente auxiliar de la caja electronica esta presente.
        public bool PowerConnected;
        // True si el motor de vibracion de la caja ABS esta conectado.
        public bool ShakerConnected;
    }
}
