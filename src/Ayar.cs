namespace DRALETO.RasterCevirici
{
    /// <summary>Converter options entered by the operator.</summary>
    sealed class Ayar
    {
        /// <summary>
        /// Used only when coarser than the source pixel by more than 1%.
        /// </summary>
        public double Cozunurluk;       // metre, 0 = doğal boyutu koru
        public string Epsg;             // kaynakta koordinat yoksa
        public string CiktiKlasoru;     // null = kaynağın yanına yaz
    }
}
