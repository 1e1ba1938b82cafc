namespace RoR2 { }
