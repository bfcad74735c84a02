/*
 * Text element styles: plain, label or input label; Plain is the default.
 */
namespace QuickPen.App.Domain;

public enum TextElementStyle
{
    Plain,
    Label,
    InputLabel
}
