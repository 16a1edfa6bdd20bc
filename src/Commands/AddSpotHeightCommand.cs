/*
 * Adds spot heights at points the user picks, one after another, until they press Enter. Each
 * picked point is passed through ElevationSnapper.SnapToViewport and handed to
 * SpotHeightBuilder.AddSpotHeight. The view is redrawn after each one, so earlier spots stay
 * visible while the next is being placed.
 */
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LandArchGrade.Commands
{
    public class AddSpotHeightCommand : Command
    {
        private static AddSpotHeightCommand instance;

        public AddSpotHeightCommand()
        {
            instance = this;
        }

        public static AddSpotHeightCommand GetInstance()
        {
            return instance;
        }

        public override string EnglishName => StringTable.GetString119();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.GetString748());
                return Result.Cancel;
            }

            var getPoint = new GetPoint();
            getPoint.SetCommandPrompt(StringTable.GetString782());
            // AcceptNothing lets Enter end the loop as a normal finish rather than a cancel.
            getPoint.AcceptNothing(true);
            getPoint.ConstrainToConstructionPlane(false);

            // Node preview drawn in DynamicDraw.

            getPoint.DynamicDraw += (sender, e) =>
            {
                // Settings and color are read on every redraw, so the preview follows changed
                // settings. Any exception in this handler is discarded, so a drawing error does
                // not end the command.
                try
                {
                    var spotSettings = PluginSettings.Instance.SpotHeight;
                    var color = System.Drawing.ColorTranslator.FromHtml(spotSettings.Color);

                    e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out var screenScale);
                    double radius = screenScale > 0 ? (spotSettings.NodeRadius) / screenScale : 0;

                    var holePoint = e.CurrentPoint;
                    holePoint = ElevationSnapper.DrawSnapMarker(holePoint, e.Display, e.Viewport);

                    if (radius > 0)
                    {
                        e.Display.DrawCircle(new Circle(new Plane(holePoint, Vector3d.ZAxis), radius), color, 1);
                    }
                }
                catch { }
            };

            // Enter (Nothing) ends the loop with Success. Any other non-point result returns
            // Cancel, but spots added in earlier passes stay in the document.
            while (true)
            {
                var getResult = getPoint.Get();

                if (getResult == GetResult.Nothing)
                    break;

                if (getResult != GetResult.Point)
                    return Result.Cancel;

                var point = ElevationSnapper.SnapToViewport(getPoint.Point(), getPoint.View().ActiveViewport);

                SpotHeightBuilder.AddSpotHeight(doc, point, StringTable.GetString128(), StringTable.GetString128());
                // After each spot the view is redrawn, and the prompt text changes for the
                // following picks.
                doc.Views.Redraw();

                // Continue looping to allow adding more spot heights
                getPoint.SetCommandPrompt(StringTable.GetString783());
            }

            return Result.Success;
        }
    }
}
