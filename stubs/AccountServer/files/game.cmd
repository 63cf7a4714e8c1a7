@echo off
rem Stand-in for the game: shows the player.json the launcher wrote.
type player.json
pause
