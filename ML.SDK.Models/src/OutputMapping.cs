/*
 * Pairs a model output name with a data source name; both are required.
 */
namespace ML.SDK.Models;

public class OutputMapping
{
    public required string OutputName { get; set; }
    public required string DataSourceName { get; set; }
}
