namespace Logic
{
    //collegamento fra l'uscita di un componente e l'ingresso di un altro
    class ConnectionOutIn
    {
        public string outComponent;
        public string outConnector;
        public string inComponent;
        public string inConnector;
    }
}
