global using DorraVel.Common;
