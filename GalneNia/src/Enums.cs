/*
 * Enumerations used as shared option and status values, such as the root_status passed when a root
 * directory is registered.
 */
namespace GalneNia
{
    public enum f5_behavior_type
    {
        f5_prompt,
        f5_default,
        f5_use_debug_project,
        f5_use_start_debug
    };


    public enum optimization_type
    {
        optimization_type_none,
        optimization_type_force_z7,
        optimization_type_split_pdbs
    };


    public enum root_status
    {
        initial,
        added,
        removed
    };

}
