# Stand-in for the voice studio's entry module: says it started and which FFmpeg it was handed.
import os

print("Voice studio started; FFmpeg: " + os.environ.get("TMOL_FFMPEG_PATH", "none"))
