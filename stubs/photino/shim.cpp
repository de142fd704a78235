// Part of the stand-in loader for Photino's native library on systems older than the one it was
// built for: the three symbols it takes from glibc 2.38 and GCC 13's libstdc++, built here with
// the system's compiler and loaded first (LD_PRELOAD). See weaken.py.
#include <cstdlib>
#include <cstring>
#include <string>

extern "C" long long __isoc23_strtoll(const char *s, char **end, int base) { return strtoll(s, end, base); }
extern "C" unsigned long long __isoc23_strtoull(const char *s, char **end, int base) { return strtoull(s, end, base); }

// std::string::_M_replace_cold(char* p, size_t len1, const char* s, size_t len2, size_t tail):
// replaces len1 characters at p with len2 from s (which may lie in the same string), moving the
// tail characters after them.
extern "C" void replace_cold(std::string *self, char *p, size_t len1, const char *s, size_t len2, size_t tail)
    __asm__("_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm");
extern "C" void replace_cold(std::string *, char *p, size_t len1, const char *s, size_t len2, size_t tail)
{
    std::string copy(s, len2);
    if (tail && len1 != len2) memmove(p + len2, p + len1, tail);
    if (len2) memcpy(p, copy.data(), len2);
}
