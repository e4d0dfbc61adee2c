namespace DalveTro.Models.Templified;

/// <summary>The organisation's flow-ingress settings: who it is and whether it takes photos now.</summary>
public class TemplifiedFlowIngressConfig
{
    public TemplifiedOrganization Organization { get; set; } = new();
    public TemplifiedIngress Ingress { get; set; } = new();
}

public class TemplifiedOrganization
{
    public string? Name { get; set; }
}

public class TemplifiedIngress
{
    public bool Ready { get; set; }
}

/// <summary>Templified's answer to an ingested photo: "success" or "failed", with a reason.</summary>
public class TemplifiedIngressAck
{
    public string? Status { get; set; }
    public string? Message { get; set; }
}
