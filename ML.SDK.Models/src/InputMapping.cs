/*
 * Pairs a model input name with a data source name; both are required.
 */
namespace ML.SDK.Models;

public class InputMapping
{
    public required string InputName { get; set; }
    public required string DataSourceName { get; set; }
}
