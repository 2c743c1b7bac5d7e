/*
 * Maps a 0 to 100 percentage onto the range start to stop.
 */
namespace QuasaRo.Export.Core.v3_4
{
    public class ProgressCalculator
    {
        private readonly int _offset;
        private readonly double _scale;
        
        public int Stop = 100;

        public ProgressCalculator(int start, int stop)
        {
            _offset = start;
            // For example, start 5 and stop 100 give a scale of 0.95, so a progress of 50 returns
            // (int)(5 + 47.5) = 52. The cast truncates the result.
            _scale = (stop - start) / 100.0;
        }

        public int CalculateProgress(double progress)
        {
            return (int)(_offset + progress * _scale);
        }
    }
}
