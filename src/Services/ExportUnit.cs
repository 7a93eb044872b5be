using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Klasa reprezentująca pojedynczy element eksportu do katalogu Square.
/// </summary>
public class ExportUnit
{
    /// <summary>ID produktu w nopCommerce</summary>
    public int ProductId { get; set; }

    /// <summary>ID kombinacji atrybutów</summary>
    public int CombinationId { get; set; }

    /// <summary>Kombinacja atrybutów</summary>
    public ProductAttributeCombination? Combination { get; set; }

    /// <summary>SKU wariantu lub produktu</summary>
    public string? Sku { get; set; }

    /// <summary>GTIN/EAN wariantu lub produktu</summary>
    public string? Gtin { get; set; }

    /// <summary>Czytelna nazwa wariantu</summary>
    public string? VariationName { get; set; }

    /// <summary>Cena wariantu</summary>
    public decimal Price { get; set; }

    /// <summary>Czy śledzić stan magazynowy dla tego wariantu</summary>
    public bool TrackStock { get; set; }
}
