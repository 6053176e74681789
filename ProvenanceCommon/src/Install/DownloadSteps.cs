using Provenance.Common.Logging;
using Serilog;

namespace Provenance.Common.Install;
