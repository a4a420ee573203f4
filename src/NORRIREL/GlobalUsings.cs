// OBVITEC is the engine's older name for the game class, NORRIREL.WPP.
global using OBVITEC = NORRIREL.WPP;
