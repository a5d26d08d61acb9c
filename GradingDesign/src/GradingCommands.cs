/*
 * Runs the grading command from the host's command line. It first confirms a cached or newly
 * activated license, then asks for the base line, surface name, slopes, resolution, an optional
 * region and optional cut and fill benches. It hands these to GradingCalculatorService, built over
 * Civil3DService, and prints the volumes, plan area, pad elevations and line counts. The prompt
 * helpers turn a cancelled or failed answer into OperationCanceledException, which Grading catches
 * once. A second command logs the license out.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using GradingDesign.Models;
using GradingDesign.Services;
using Licensing;
using Licensing.Model;

namespace GradingDesign
{
    /// <summary>
    /// Os comandos que o AutoCAD chama: terraplenagem (atrás da licença) e logout da licença.
    /// </summary>
    public class GradingCommands
    {
        /// <summary>
        /// GRADING and GRADINGLOGOUT both build their LicenseManager from this one shared instance.
        /// </summary>
        public static LicenseConfig LicenseSettings { get; } = new LicenseConfig
        {
            AppName = "GradingDesign",
            OwnerId = "GradingDesign",
            Version = "1.0",
            RegistryPath = @"SOFTWARE\GradingDesign",
            EncryptionSecret = "GradingDesign.License"
        };

        [CommandMethod("GRADING")]
        public void Grading()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The license check sits inside the try, so cancelling the license-key prompt also
            // ends with the single cancelled message.
            try
            {
                // A failed check has already printed its error, so the command stops before any
                // design prompt.
                if (!CheckLicense(ed)) return;

                GradingParameters p = new GradingParameters();
                PromptEntityResult baseRes = ed.GetEntity("\nSelecione a linha base (polilinha, polilinha 3D ou feature line): ");
                // A cancelled or invalid pick leaves through the same cancel path as the other
                // prompts. The entity's type is not checked here.
                if (baseRes.Status != PromptStatus.OK) throw new OperationCanceledException();
                p.BasePolylineId = baseRes.ObjectId;
                p.TargetSurfaceName = AskString(ed, "\nNome da superfície: ");
                // Pressing Enter takes the shown default, here 50 percent. The other defaulted
                // values work the same way.
                p.CutSlopePercent = AskDouble(ed, "Talude de corte (%)", 50);
                p.FillSlopePercent = AskDouble(ed, "Talude de aterro (%)", 50);
                p.ResolutionStep = AskDouble(ed, "Passo de resolução", 1);

                // Region distances and the bench values below are asked only on Sim. Otherwise
                // they keep their GradingParameters defaults, which is 0 for a double.
                p.GradeRegionOnly = AskYesNo(ed, "Terraplenar só uma região?");
                if (p.GradeRegionOnly)
                {
                    p.StartDistance = AskDouble(ed, "Distância inicial", null);
                    p.EndDistance = AskDouble(ed, "Distância final", null);
                }
                p.UseCutBenches = AskYesNo(ed, "Bermas no corte?");
                if (p.UseCutBenches)
                {
                    p.CutMaxHeight = AskDouble(ed, "Altura máxima do talude de corte", 5);
                    p.CutBenchWidth = AskDouble(ed, "Largura da berma de corte", 2);
                    p.CutBenchSlopePercent = AskDouble(ed, "Inclinação da berma de corte (%)", 2);
                }
                p.UseFillBenches = AskYesNo(ed, "Bermas no aterro?");
                if (p.UseFillBenches)
                {
                    p.FillMaxHeight = AskDouble(ed, "Altura máxima do talude de aterro", 5);
                    p.FillBenchWidth = AskDouble(ed, "Largura da berma de aterro", 2);
                    p.FillBenchSlopePercent = AskDouble(ed, "Inclinação da berma de aterro (%)", 2);
                }

                // Exceptions other than cancellation are not caught here and leave the command.
                GradingResult r = new GradingCalculatorService(new Civil3DService()).CalculateGrading(p);
                ed.WriteMessage($"\nVolume de corte: {r.CutVolume:F2} m³\nVolume de aterro: {r.FillVolume:F2} m³\nÁrea em planta: {r.PadArea2D:F2} m²" +
                                $"\nCota da plataforma: mín {r.PadMinElevation:F2}, máx {r.PadMaxElevation:F2}" +
                                $"\nLinhas de corte: {r.CutLines.Count}, de aterro: {r.FillLines.Count}, cristas: {r.FeatureLines.Count}\n");
            }
            catch (OperationCanceledException)
            {
                ed.WriteMessage("\n*Cancelado*\n");
            }
        }

        [CommandMethod("GRADINGLOGOUT")]
        public void Logout()
        {
            // This needs no license check first.
            new LicenseManager(LicenseSettings).Logout();
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nLicença removida deste computador.\n");
        }

        // Licença em cache, ou a chave pedida e ativada no servidor de licenças
        private static bool CheckLicense(Editor ed)
        {
            LicenseManager manager = new LicenseManager(LicenseSettings);
            // A cached license skips the key prompt and the server entirely.
            LicenseInfo license = manager.TryLoadCachedLicense();
            if (license == null)
            {
                // The key is asked before InitAsync, so cancelling it throws before the server is
                // contacted.
                string key = AskString(ed, "\nChave de licença: ");
                // The command method is synchronous, so each async call is blocked on.
                // GetAwaiter().GetResult() rethrows a failure as itself rather than wrapped in an
                // AggregateException.
                if (!manager.InitAsync().GetAwaiter().GetResult())
                {
                    ed.WriteMessage("\n[ERRO] Servidor de licenças inacessível.\n");
                    return false;
                }
                if (!manager.LoginAsync(key).GetAwaiter().GetResult())
                {
                    ed.WriteMessage($"\n[ERRO] Chave de licença recusada: {manager.KeyAuthApp.response.message}\n");
                    return false;
                }
                license = manager.CurrentLicense;
            }
            ed.WriteMessage($"\nLicença {license.Type}: {license.DaysRemaining} dias restantes.");
            return true;
        }

        private static string AskString(Editor ed, string message)
        {
            PromptResult res = ed.GetString(message);
            if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
            return res.StringResult;
        }

        private static double AskDouble(Editor ed, string message, double? defaultValue)
        {
            // With "Talude de corte (%)" and default 50, the prompt reads "Talude de corte (%)
            // <50>: ". With null, the brackets are left out, and the DefaultValue of 0 goes
            // unused.
            PromptDoubleOptions options = new PromptDoubleOptions($"\n{message}{(defaultValue.HasValue ? $" <{defaultValue}>" : "")}: ")
            {
                DefaultValue = defaultValue ?? 0,
                UseDefaultValue = defaultValue.HasValue
            };
            PromptDoubleResult res = ed.GetDouble(options);
            if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
            return res.Value;
        }

        private static bool AskYesNo(Editor ed, string message)
        {
            PromptResult res = ed.GetKeywords($"\n{message} [Sim/Nao] <Nao>: ", "Sim", "Nao");
            // None, from Enter alone, is accepted as well as OK. Its StringResult is not "Sim", so
            // the answer is no, the <Nao> shown in the prompt.
            if (res.Status != PromptStatus.OK && res.Status != PromptStatus.None) throw new OperationCanceledException();
            return res.StringResult == "Sim";
        }
    }
}
