namespace PelvoDor.Core;

/// <summary>One decision the recording concluded on, with which side proposed it and which side agreed.</summary>
public sealed record Decision(
    string Text,
    string? Comment = null,
    Owner? ProposedBy = null,
    Owner? AgreedBy = null,
    string? Topic = null,
    double? AtSeconds = null
)
{
    public string WhoDecided
    {
        get
        {
            var proposedBy = ProposedBy?.Label();
            var agreedBy = AgreedBy?.Label();
            // Gives an empty string when neither side is known, so Markdown can leave the clause
            // out.
            return proposedBy != null && agreedBy != null
                ? L.T("suggested by {0}, agreed by {1}", proposedBy, agreedBy)
                : proposedBy != null
                    ? L.T("suggested by {0}", proposedBy)
                    : agreedBy != null
                        ? L.T("agreed by {0}", agreedBy)
                        : "";
        }
    }

    public string Markdown
    {
        get
        {
            // For example, Text "Ship Friday", Comment "tentative" and only a proposer give "-
            // Ship Friday (tentative), suggested by …".
            return "- " + Text + (Comment == null ? "" : " (" + Comment + ")") + (WhoDecided.Length == 0 ? "" : ", " + WhoDecided);
        }
    }

    /// <summary>The decision's fields as a dictionary for JSON export, leaving out those that are null.</summary>
    public IReadOnlyDictionary<string, object> JsonObject
    {
        get
        {
            // Owners are written as RawValue, not Label, so the exported JSON doesn't depend on
            // the UI language.
            return JsonText.WithoutNulls(
                ("text", Text),
                ("comment", Comment),
                ("proposed_by", ProposedBy?.RawValue()),
                ("agreed_by", AgreedBy?.RawValue()),
                ("topic", Topic),
                ("at", AtSeconds)
            );
        }
    }
}
