/*
 * Maps view models to views by naming convention, so Avalonia can render any ViewModelBase object
 * as its matching control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CyriLin.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;

namespace CyriLin;

[RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.", Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
        {
            return null;
        }

        // Replaces every occurrence, namespace included: CyriLin.ViewModels.MainViewModel becomes
        // CyriLin.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType without an assembly name searches only the calling assembly and the core
        // library, so views must live in this assembly.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        else
        {
            // A missing view shows the expected type name instead of throwing.
            return new TextBlock { Text = "Not Found: " + name };
        }
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
