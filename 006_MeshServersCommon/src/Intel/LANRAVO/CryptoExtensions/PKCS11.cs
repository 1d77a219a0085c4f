namespace Intel.LANRAVO.CryptoExtensions {
    /// <summary>
    /// External PRF algorithm delegate. Usage is optional.
    /// </summary>
    /// <param name="key">PRF key.</param>
    /// <param name="data">PRF data.</param>
    /// <returns>Algorithm processed result.</returns>
    public delegate byte[] PrfDelegate(byte[] key, byte[] data);
}
