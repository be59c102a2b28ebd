// Stand-in for the guard clauses of Light.GuardClauses, which NuGet does not serve here: only the
// members this library calls. Each gives back its value or throws.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Light.GuardClauses;

public static class Check
{
    public static T MustNotBeNull<T>(
        [NotNull] this T? parameter,
        [CallerArgumentExpression(nameof(parameter))] string? parameterName = null)
        where T : class =>
        parameter ?? throw new ArgumentNullException(parameterName);

    /// <summary>
    /// Throws a plain ArgumentException here and in MustNotBeNullOrWhiteSpace, while
    /// Light.GuardClauses throws its own subclasses, such as EmptyStringException and
    /// WhiteStringException.
    /// </summary>
    public static string MustNotBeNullOrEmpty(
        [NotNull] this string? parameter,
        [CallerArgumentExpression(nameof(parameter))] string? parameterName = null) =>
        parameter.MustNotBeNull(parameterName).Length == 0
            ? throw new ArgumentException("The string must not be empty.", parameterName)
            : parameter;

    public static byte[] MustNotBeNullOrEmpty(
        [NotNull] this byte[]? parameter,
        [CallerArgumentExpression(nameof(parameter))] string? parameterName = null) =>
        parameter.MustNotBeNull(parameterName).Length == 0
            ? throw new ArgumentException("The array must not be empty.", parameterName)
            : parameter;

    public static string MustNotBeNullOrWhiteSpace(
        [NotNull] this string? parameter,
        [CallerArgumentExpression(nameof(parameter))] string? parameterName = null) =>
        string.IsNullOrWhiteSpace(parameter.MustNotBeNull(parameterName))
            ? throw new ArgumentException("The string must not be empty or white space.", parameterName)
            : parameter;

    public static T MustNotBeDefault<T>(
        [NotNull] this T parameter,
        [CallerArgumentExpression(nameof(parameter))] string? parameterName = null)
    {
        if (parameter is null)
        {
            throw new ArgumentNullException(parameterName);
        }

        return EqualityComparer<T>.Default.Equals(parameter, default!)
            ? throw new ArgumentException("The value must not be the default.", parameterName)
            : parameter;
    }
}
