/*
 * Five profit type choices: none, back, lay, book, green book.
 */
namespace OBRETIX.Core.TO
{
    public enum ProfitType
    {
        NONE,
        BACK,
        LAY,
        BOOK,
        GREEN_BOOK
    }
}
