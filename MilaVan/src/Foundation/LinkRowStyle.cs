/*
 * Names two styles for a row: all link, or label plus link.
 */
namespace MilaVan.Foundation
{
    public enum LinkRowStyle { RowIsLink, LabelAndLink }
}
