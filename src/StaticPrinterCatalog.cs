using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core;

/// <summary>Fixture catalog for development before the Windows listener exists.</summary>
public sealed class StaticPrinterCatalog : IPrinterCatalog
{
    private IReadOnlyList<PrinterDto> _printers;

    public StaticPrinterCatalog(IReadOnlyList<PrinterDto>? printers = null)
    {
        // Null means no printers, so List never returns null.
        _printers = printers ?? Array.Empty<PrinterDto>();
    }

    public IReadOnlyList<PrinterDto> List()
    {
        return _printers;
    }

    public PrinterDto? Get(string id)
    {
        return _printers.FirstOrDefault(printer =>
            string.Equals(printer.Id, id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(printer.Name, id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(printer.SystemName, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Nothing is re-read: the list changes only through Replace.
    /// </summary>
    public IReadOnlyList<PrinterDto> Refresh()
    {
        return _printers;
    }

    /// <summary>Lets agent tests model an enabled queue disappearing without a Windows spooler.</summary>
    public void Replace(IReadOnlyList<PrinterDto> printers)
    {
        // The whole list is swapped, so a caller holding an earlier List result keeps the old
        // printers.
        _printers = printers;
    }
}
