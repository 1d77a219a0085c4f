// Stand-in for Microsoft SQL Server: the kinds of T-SQL tokens.
namespace SqlServer
{
    public enum SqlTokenKind
    {
        Space,
        Word,
        Bracket,
        Quoted,
        String,
        Number,
        Hex,
        Variable,
        SystemVariable,
        Symbol
    }
}
