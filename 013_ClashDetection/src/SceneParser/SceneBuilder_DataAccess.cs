using ralveto;
using System.Collections.Generic;		//List
using amazon.lib;
using MidenexDebugger;

namespace SceneParser
{
}
