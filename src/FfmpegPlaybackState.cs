/*
 * Defines five playback states, separating a natural end from a failure.
 */
namespace Vibe.VideoSorter;

enum FfmpegPlaybackState { Stopped, Playing, Paused, Ended, Failed }
