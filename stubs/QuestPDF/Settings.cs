// Part of the QuestPDF stand-in (stubs/QuestPDF): the library-wide settings the program sets.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// The licence the calling program declares. Documents are not generated while it is unset,
        /// which is why the program sets it before each Document.Create.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}
