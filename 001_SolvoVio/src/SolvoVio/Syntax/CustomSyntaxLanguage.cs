namespace SolvoVio.Syntax
{
    /// <summary>
    /// The interpreter programs' language for the editor.
    /// </summary>
    public class CustomSyntaxLanguage
    {
    }
}
