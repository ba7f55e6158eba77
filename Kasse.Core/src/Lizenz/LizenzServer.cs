using System.Text.Json.Serialization;

namespace Kasse.Core.Lizenz;

/// <summary>Anfrage an den Server zur Aktivierung einer Kasse.</summary>
public sealed record AktivierenAnfrage(string Schluessel, string GeraeteId, string Kassenname);

/// <summary>Anfrage an den Server zur regelmäßigen Lizenzprüfung.</summary>
public sealed record PruefenAnfrage(string Schluessel, string GeraeteId);
