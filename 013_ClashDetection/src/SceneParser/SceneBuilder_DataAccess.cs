using ralveto;
using System.Collections.Generic;		//List
using amazon.lib;

namespace SceneParser
{
}
