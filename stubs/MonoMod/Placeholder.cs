namespace MonoMod { }
