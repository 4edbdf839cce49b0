/*
 * Holds one installation found by the scan. KindLabel gives the type shown in the list, and Method
 * gives the removal route shown in the confirmation and in the log.
 */
namespace MiroLor
{
    internal class OfficeItem
    {
        public string Name;
        public string Version;
        public string Id;
        public string UninstallString;
        public ItemKind Kind;

        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case ItemKind.ClickToRun: return "Click-to-Run";
                    case ItemKind.Msi: return "MSI";
                    case ItemKind.Setup: return "Instalador do Office";
                    default: return "Store";
                }
            }
        }

        /// <summary>
        /// For Msi and Store items the text includes Id. The default branch covers Store and any
        /// other Kind value.
        /// </summary>
        public string Method
        {
            get
            {
                switch (Kind)
                {
                    case ItemKind.ClickToRun: return "OfficeClickToRun.exe, sem janelas";
                    case ItemKind.Msi: return "msiexec /x " + Id + ", silencioso";
                    case ItemKind.Setup: return "desinstalador do Office, na janela dele";
                    default: return "Remove-AppxPackage " + Id;
                }
            }
        }
    }
}
