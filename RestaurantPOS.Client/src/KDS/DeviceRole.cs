namespace RestaurantPOS.Client.KDS
{
    public enum DeviceRole
    {
        /// <summary>
        /// Both means a station handles kitchen and bar items.
        /// </summary>
        Kitchen, // Comida
        Bar,     // Barra
        Both     // Ambas
    }
}
