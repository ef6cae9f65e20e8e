namespace IxsazoBridge
{
    /// <summary>
    /// Standart yanıt formatı.
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// İşlem başarılıysa true, değilse false döner.
        /// </summary>
        public bool success { get; set; }
        
        /// <summary>
        /// Hata veya bilgilendirme mesajı.
        /// </summary>
        public string error { get; set; }
        
        /// <summary>
        /// Hata kodu.
        /// </summary>
        public int errorCode { get; set; }
        
        /// <summary>
        /// Dönüş verisi.
        /// </summary>
        public object data { get; set; }
    }
}
