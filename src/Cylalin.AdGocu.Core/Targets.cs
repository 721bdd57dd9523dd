namespace Cylalin.AdGocu
{
    /// <summary>
    /// Kayitlarin adla sorgulandigi, okundugu ve yazildigi hedef.
    /// </summary>
    public interface IKayitHedef
    {
        bool Var(string ad);
        bool Oku(string ad, uint tur, int boy, out byte[] veri);
        bool Yaz(string ad, uint tur, byte[] veri);
    }
}
