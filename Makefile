# Builds the installer, the stand-ins of stubs/ and the sample payload, then runs the tests with
# the stand-ins where the installer finds them.
export MONO_IOMAP = all
export LD_LIBRARY_PATH := $(CURDIR)/stubs/setupapi:$(CURDIR)/stubs/fusion
export PATH := $(CURDIR)/stubs/regedit:$(PATH)

test: build
	dotnet test tests

build: stubs/setupapi/libsetupapi.so stubs/fusion/libfusion.so stubs/regedit/RegImport.exe stubs/payload/1.cab
	dotnet build src

stubs/setupapi/libsetupapi.so: stubs/setupapi/setupapi.c
	gcc -shared -fPIC -Wall -o $@ $< -lmspack

stubs/fusion/libfusion.so: stubs/fusion/fusion.c
	gcc -shared -fPIC -Wall -o $@ $<

stubs/regedit/RegImport.exe: stubs/regedit/RegImport.cs
	mcs -nologo -out:$@ $<

stubs/payload/1.cab: stubs/payload/make-cab.sh
	bash $< stubs/payload

.PHONY: test build
