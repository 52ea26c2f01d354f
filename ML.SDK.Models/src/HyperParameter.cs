/*
 * Holds one hyperparameter's name, type label, value and description as required strings.
 */
namespace ML.SDK.Models;

public class HyperParameter
{
    public required string Name { get; set; }
    public required string Type { get; set; }
    public required string Value { get; set; }
    public required string Description { get; set; }
}
