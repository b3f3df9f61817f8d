/*
 * Declares an empty configuration section type with no settings of its own.
 */
using System.Configuration;

namespace BelbeRix {

    class GenericSection : ConfigurationSection {

    }
}
