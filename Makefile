# Builds the installer, then runs the tests.
export MONO_IOMAP = all

test: build
	dotnet test tests

build:
	dotnet build src

.PHONY: test build
