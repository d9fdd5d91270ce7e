using System.ComponentModel.Composition;
using System.Linq;
namespace ILogicPlugin
{
	[InheritedExport(typeof(ILogicPlugin))]
	public interface ILogicPlugin
	{
		int Init();

		// Adds the an AddinView, which returns:
        // the components (as ComponentList that contains objects derived from Component) 

        //It returns a string "0" if all  fine, otherwise an error message
        string Setup(out ComponentList comp) ;
   
        //for implementing functionality
        int Execute();

		int Term();

        //XML XINFO of plugin, returned in loading to adjust paramters, input and output of component.
        string GetXmlDescription();


	}

    //type of input/output
    public enum ileEValue{
        ileValue_UnKnown,
        ileValue_Bool,
        ileValue_Char,
        ileValue_UChar,
        ileValue_Short,
        ileValue_UShort,
        ileValue_Int,
        ileValue_UInt,
        ileValue_Long,
        ileValue_ULong,
        ileValue_Float,
        ileValue_Double,
        ileValue_CharString,
        ileValue_BinaryData,
    }
}
