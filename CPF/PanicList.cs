/*
 * Holds an empty internal class whose only constructor does nothing.
 */
namespace CPF
{
    using System.IO.Ports;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    
    class TODOList
    {
        public TODOList(){
        
        }
    }
}
