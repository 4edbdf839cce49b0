/*
 * Holds the program's fixed identity strings and the ItemKind categories. Name is used as the
 * caption of the fatal-error message box in Program.
 */
namespace MiroLor
{
    internal static class BuildInfo
    {
        public const string Name = "MiroLor";
        public const string Version = "1.0.0";
        public const string AssemblyVersion = "1.0.0.0";
        public const string Date = "2026-10-02";
        public const string Site = "https://windows.example";

        public const string Changelog =
@"1.0.0 (2026-10-02)
  - Primeira versão pública.
  - Detecção do Office Click-to-Run (Microsoft 365, 2016, 2019, 2021, 2024).
  - Detecção do Office MSI (2007, 2010, 2013, 2016 MSI).
  - Detecção do Office instalado pela Microsoft Store.
  - Lista com caixas de seleção e confirmação antes de remover.
  - Modo simulação: mostra o que seria feito sem remover nada.
  - Cancelamento a qualquer momento (antes ou entre etapas).
  - Log completo de cada operação em %ProgramData%\VitrionOfficeCleaner\logs.
  - Pedido automático de privilégios de Administrador.
";
    }

    /// <summary>
    /// OfficeScanner assigns this install type to each item, and Remover.RemoveOne switches on it.
    /// Setup has no case of its own, so it falls to the default branch, which opens the product's
    /// own uninstaller in a visible window.
    /// </summary>
    internal enum ItemKind
    {
        ClickToRun,
        Msi,
        Setup,
        Store
    }
}
