namespace TransitServisLib
{
    /// <summary>
    /// Пакет протокола обмена с сервером: общий тип всех пакетов, которые передаются
    /// делегатом IncomPacketFromSrv.
    /// </summary>
    public interface IPacket
    {
    }

    /// <summary>
    /// Пакет, пришедший от телетрека; передается делегатом IncomNewPacketFromTT.
    /// </summary>
    public class NewPacketFromTT
    {
    }
}
