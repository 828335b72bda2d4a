/// <summary>
/// Declares nine sealed classes whose private constructors stop any other code from creating them,
/// each with a static Instance field that starts as null because nothing shown assigns it; also a
/// two-string check interface and a mutable pair of integers.
/// </summary>
internal sealed class Token1
{
        private Token1()
    {
    }
    internal static Token1 Instance;
}
internal sealed class Token2
{
        private Token2()
    {
    }
    internal static Token2 Instance;
}
internal sealed class Token3
{
        private Token3()
    {
    }
    internal static Token3 Instance;
}
internal sealed class Token4
{
        private Token4()
    {
    }
    /// <summary>
    /// Token4 to Token8 mark Instance public while the others use internal, but the internal class
    /// limits both to the same reach.
    /// </summary>
    public static Token4 Instance;
}
internal sealed class Token5
{
        private Token5()
    {
    }
    public static Token5 Instance;
}
internal sealed class Token6
{
        private Token6()
    {
    }
    public static Token6 Instance;
}
internal sealed class Token7
{
        private Token7()
    {
    }
    public static Token7 Instance;
}
internal sealed class Token8
{
        private Token8()
    {
    }
    public static Token8 Instance;
}
internal sealed class Token9
{
        private Token9()
    {
    }
    internal static Token9 Instance;
}
internal interface IStringPairCheck
{
    bool Check(string first, string second);
}
/// <summary>
/// As a struct, each copy is independent, and both fields start at zero.
/// </summary>
internal struct IntPair
{
    public int First;
    public int Second;
}
