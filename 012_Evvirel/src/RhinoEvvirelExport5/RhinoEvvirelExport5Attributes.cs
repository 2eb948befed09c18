/*
 * Gives Rhino fixed publisher and support contact details for this plug-in through the
 * MRhinoPlugInAttributes overrides, where each method returns a constant string.
 */
namespace RhinoEvvirelExport5
{
	internal class RhinoEvvirelExport5Attributes : RMA.Rhino.MRhinoPlugInAttributes
	{
		public override string Address()
		{
			return "123 Programmer Lane\nCity\nState\n12345-6789";
		}

		public override string Country()
		{
			return "USA";
		}

		public override string Email()
		{
			return "product.support@mycompany.example";
		}

		public override string Fax()
		{
			return "987.654.3210";
		}

		public override string Organization()
		{
			return "Daltalia LLC";
		}

		public override string Phone()
		{
			return "123.456.7890";
		}

		public override string UpdateURL()
		{
			return "http://updates.mycompany.example";
		}

		public override string Website()
		{
			return "http://www.mycompany.example";
		}
	}
}
