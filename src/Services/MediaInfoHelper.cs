/*
 * Reports audio presence from a non-empty BarFile; a null material yields false.
 */
using MovieMaker.Models;

namespace MovieMaker.Bll.Services
{
    public class MediaInfoHelper
    {
        public static bool ContainAudio(MaterialModel materialModel)
        {
            return !string.IsNullOrEmpty(materialModel?.BarFile);
        }
    }
}
