/*
 * Declares a contract for splitting a video between a start and end index into an output file,
 * exposing slice sources and trim content.
 */
using System;
using System.Collections.Generic;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;

namespace MovieMaker.Bll.Interfaces
{
    public interface ISplitTrimable
    {
        List<Tuple<int, int, string, string>> VideoSliceSource { get; set; }
        AddClipContent VideoTrim { get; set; }
        void SplitVideo(int startIndex, int endIndex, string inputFile, string outFile = "");
    }
}
