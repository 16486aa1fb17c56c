namespace POV;

/// <summary>Lets an expression's value be used in one more expression, without a local.</summary>
public static class LetExtension
{
    public static TResult Let<T, TResult>(this T value, Func<T, TResult> then) => then(value);
}
