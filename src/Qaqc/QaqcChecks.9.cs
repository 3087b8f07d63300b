namespace SelleLix.RevitPlugin.Qaqc{public static partial class QaqcChecks{
}}
