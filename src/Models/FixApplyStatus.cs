/*
 * Three outcomes for a fix: applied, skipped or failed.
 */
namespace SelleLix.RevitPlugin.Models
{
    public enum FixApplyStatus
    {
        Applied,
        Skipped,
        Failed
    }
}
