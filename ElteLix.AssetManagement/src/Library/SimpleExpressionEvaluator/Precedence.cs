namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    /// <summary>
    /// Fixed precedences outside the registered operators: assignment binds loosest (below ":"
    /// at 2), a unary sign binds tighter than "*" (8) and just below "!" (16).
    /// </summary>
    public enum Precedence
    {
        Assignment = 1,
        UnaryPlusMinus = 15
    }
}
