/*
 * Settable integer recipe limits for defect inspection: minimum width and height, splash lengths
 * and a minimum density in percent, plus a method that takes a recipe key.
 */
namespace TubeContracts.Configuration
{
    public interface IHRDefectInspectionRecipe
    {
        int MinWidth { get; set; }
        int MinHeight { get; set; }
        int SplashLength { get; set; }
        int SplashLengthX { get; set; }
        int MinDensityInPercent { get; set; }
        void SetRecipeDefaultValues(string recipeKey);
    }
}
