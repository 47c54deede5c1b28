namespace MovieMaker.Bll.Services
{
    using System;
    using System.Collections.Generic;
    using MovieMaker.Bll.Interfaces;
    using MovieMaker.Common.Core;
    using MovieMaker.Infrastructure.Helpers;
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
			if (string.IsNullOrEmpty(outFile))
			{
				outFile = System.IO.Path.Combine(SplitThumbCacheManager.CacheFolder, Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(inputFile));
			}

			// Indices are frames at 25 per second: 50 and 125 give -ss 2 -t 3. Invariant
			// formatting keeps 1.2 from being written as 1,2, and -y overwrites an existing
			// output.
			FFmpegHelper.RunCommand(FormattableString.Invariant($"-y -ss {startIndex / 25.0} -i \"{inputFile}\" -t {(endIndex - startIndex) / 25.0} \"{outFile}\""), null);
			VideoSliceSource = VideoSliceSource ?? new List<Tuple<int, int, string, string>>();
			VideoSliceSource.Add(Tuple.Create(startIndex, endIndex, inputFile, outFile));
		}
	}
}
