/*
 * Printer contracts for the pipe: a printer's identity and status, the catalog that lists or
 * re-reads printers, the list reply and a failed job's summary.
 */
namespace Welneza.PrintAgent.Contracts;

public sealed record PrinterDto(string Id, string Name, string? SystemName, string? Status, string? StatusReason);

public interface IPrinterCatalog
{
    IReadOnlyList<PrinterDto> List();

    IReadOnlyList<PrinterDto> Refresh();
}

public sealed record PrinterListResponse(IReadOnlyList<PrinterDto> Printers);

public sealed record PrinterFailedJobDto(
    string JobId, string? CloudJobId, string? CloudOrderId, string? OrderNumber, string? DocumentName);
