/* Stand-in for MicroStation's ustation.dll (mdlLevel_isUsed, which the MicroStation plug-in (021)
   declares): every level counts as used. */
int mdlLevel_isUsed(void *model, int levelIdIn, int inFile) { return 1; }
