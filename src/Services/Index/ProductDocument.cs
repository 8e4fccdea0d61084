/*
 * Holds one product's id, eligibility flag, JSON body and hash, with no logic.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public class ProductDocument
{
    public int ProductId { get; set; }

    public bool Eligible { get; set; }

    public string Json { get; set; }

    public string Hash { get; set; }
}
