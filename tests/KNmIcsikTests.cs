using KNmIcsikBD;
using Xunit;

namespace KNmIcsikBD.Tests
{
    public class KNmIcsikTests
    {
        [Fact]
        public void DisposeSinSetAppserverNoHaceNada()
        {
            new KNmIcsik().Dispose();
        }
    }
}
