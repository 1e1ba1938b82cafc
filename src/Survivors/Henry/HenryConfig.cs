namespace EvriNia.Survivors.Henry
{
    // The survivor's own config entries. The R6 avatar's entries live beside their users (R6Progress's
    // [Progress] counters, R6FirstPerson's toggle key), so nothing more is bound here.
    public static class HenryConfig
    {
        public static void Init()
        {
        }
    }
}
