namespace Kasse.Core.Lizenz;

/// <summary>Der Lizenzserver hat die Aktivierung oder Prüfung abgelehnt; die Meldung ist sein Text.</summary>
public sealed class LizenzException : Exception
{
    public LizenzException(string meldung) : base(meldung) { }
}
