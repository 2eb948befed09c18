/* Stand-in for 12dXMLTools.dll, which the 12d importer (018) P/Invokes for coordinates that a
   12d XML file writes in hexadecimal ("0x..."): HexStringtoDouble reads them with the C library's
   strtod, which takes C99 hexadecimal floating constants such as 0x1.8p+3. */
#include <stdlib.h>

double HexStringtoDouble(const char *text)
{
    return strtod(text, NULL);
}
