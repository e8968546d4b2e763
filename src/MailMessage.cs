using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace ScamCheckPro;

/// <summary>
/// Egy levélcím: a kijelzett név és a cím.
/// </summary>
internal sealed record MailSender(string Name, string Address)
{
    /// <summary>A fiók – a kukac előtti rész.</summary>
    public string Local => Address.Contains('@') ? Address[..Address.IndexOf('@')] : "";

    /// <summary>A tartomány – a kukac utáni rész, kisbetűssé téve.</summary>
    public string Domain => Address.Contains('@') ? Address[(Address.IndexOf('@') + 1)..]
                                                    .Trim().ToLowerInvariant() : "";

    /// <summary>A tartomány regisztrálható része.</summary>
    public string Registrable => SiteFactsService.RegistrableOf(Domain);
}

/// <summary>
/// Egy beolvasott e-mail üzenet adatai.
/// </summary>
internal sealed class MailMessage
{
    /// <summary>A küldő.</summary>
    public MailSender? Sender;
    /// <summary>Az eredeti feladó, ha továbbított az üzenet.</summary>
    public MailSender? Forwarded;
    /// <summary>Az e-mail szolgáltatója figyelmeztetést jelzett az üzenetre.</summary>
    public bool ProviderWarned;
    /// <summary>A Subject: fejléc szövege.</summary>
    public string Subject = "";
    /// <summary>Az üzenet szövegtörzse.</summary>
    public string Body = "";
    /// <summary>A továbbított levélből kiemelt eredeti szöveg.</summary>
    public string Quoted = "";
    /// <summary>
    /// Flags that a header was found. It defaults to false, so a message that nobody has set reads
    /// as having none found.
    /// </summary>
    public bool HeaderFound;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add to it or enumerate it without a
    /// null check, even for a message with nothing in it.
    /// </summary>
    public System.Collections.Generic.List<string> Own = new();
}
