namespace MdExplorer.Abstractions.Models.AI;

/// The AI engines whose models the program lists.
public enum ProviderType
{
    Codex,
}

/// One model an AI engine offers.
public class AiProviderModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public ProviderType Provider { get; set; }
    public DateTime CreatedAt { get; set; }
}
