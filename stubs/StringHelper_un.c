/*
 * Stand-in for the maker's native StringHelper_un.dll, which can't be had here.
 * The program only checks that the file is there, so this builds an empty shared object of that name.
 */
