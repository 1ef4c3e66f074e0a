// SKELETON: replaced by issue 10
using System.Windows;

namespace MilaVan.Direct;

internal sealed class Spinner : FrameworkElement
{
    public Spinner(double size) => throw new NotImplementedException();
}
