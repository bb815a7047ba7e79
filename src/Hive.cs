namespace AlreTor
{
    /// <summary>
    /// A display device found on the network, as it announces itself.
    /// </summary>
    public class Hive
    {
        public string name;
        public string ipAddress;
        public string hive_version;
        public bool nuc;
        public string code; // the pass code its display shows

        public override string ToString()
        {
            return name;
        }
    }

    public delegate void PelredexCallback(Hive hive);
}
