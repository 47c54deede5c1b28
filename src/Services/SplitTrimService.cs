namespace MovieMaker.Bll.Services
{
    using System;
    using System.Collections.Generic;
    using MovieMaker.Bll.Interfaces;
    using MovieMaker.Common.Core;
    using MovieMaker.Infrastructure.Services.FFmpeg;
    using MovieMaker.LogFactory;
    using MovieMaker.Models.JsonModels;
    using MovieMaker.Models.Movie;

    public class SplitTrimService : ISplitTrimable
	{
		public List<Tuple<int, int, string, string>> VideoSliceSource { get; set; }

		public AddClipContent VideoTrim { get; set; }

		// 分割
		public void SplitVideo(int startIndex, int endIndex, string inputFile, string outFile = "")
		{
		}
	}
}
