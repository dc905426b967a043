@echo off
rem Stand-in launcher package 1.1.0: a real release installs the new launcher here.
echo Welvedex 1.1.0
