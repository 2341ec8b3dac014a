using Avalonia.Data.Converters;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.Converters;

/// <summary>True when the bound value is set.</summary>
public static class NotNull
{
    public static readonly IValueConverter Converter = new FuncValueConverter<object?, bool>(v => v is not null);
}

/// <summary>True when the bound value is null.</summary>
public static class IsNull
{
    public static readonly IValueConverter Converter = new FuncValueConverter<object?, bool>(v => v is null);
}

/// <summary>True when the bound <see cref="AppTheme"/> is the named one.</summary>
public static class ThemeEquals
{
    public static readonly IValueConverter Dark = new FuncValueConverter<AppTheme, bool>(t => t == AppTheme.Dark);
    public static readonly IValueConverter Light = new FuncValueConverter<AppTheme, bool>(t => t == AppTheme.Light);
}
